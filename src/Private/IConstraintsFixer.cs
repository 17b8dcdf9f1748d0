/*
 * Declares cleanup for one foreign-key and primary-key pair, each given as TABLE.COLUMN text, as
 * the jobs pass them.
 */
#region Imports

using System.Threading.Tasks;
using Axis.Core.Threading;

#endregion

namespace DatabaseMaintenance.Private
{
    internal interface IConstraintsFixer
    {
        Task CleanUpTableAsync(string connectionString, string foreignKey, string primaryKey, IPartialResult<MaintenanceProgress> partialResult);
    }
}
