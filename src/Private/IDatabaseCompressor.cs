/*
 * Declares one step that takes a database file, a backup folder and a connection string, returns a
 * MaintenanceResult and reports progress.
 */
#region Imports

using System.Threading.Tasks;
using Axis.Core.Threading;

#endregion

namespace DatabaseMaintenance.Private
{
    internal interface IDatabaseCompressor
    {
        Task<MaintenanceResult> CompressAndRebuildAsync(string databaseFilePath, string backupFolderPath, string connectionString, IPartialResult<MaintenanceProgress> partialResult);
    }
}
