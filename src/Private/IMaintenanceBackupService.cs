/*
 * Creates backups in two steps. CreateBackupFolder returns a MaintenanceResult and, through its
 * out parameter, the timestamped folder path that CreateBackupFileAsync then takes as
 * backupFolderPath.
 */
#region Imports

using System.Threading.Tasks;
using Axis.Core.Threading;

#endregion

namespace DatabaseMaintenance.Private
{
    internal interface IMaintenanceBackupService
    {
        MaintenanceResult CreateBackupFolder(MaintenanceInfo maintenanceInfo, out string timestampedBackupFolderPath);
        Task<MaintenanceResult> CreateBackupFileAsync(string databaseFilePath, string backupFolderPath, IPartialResult<MaintenanceProgress> partialResult);
    }
}
