/*
 * Declares cleanup of duplicate key values in one table. Unlike the TABLE.COLUMN pairs given to
 * IConstraintsFixer, the table and column are passed as separate names.
 */
#region Imports

using System.Threading.Tasks;
using Axis.Core.Threading;

#endregion

namespace DatabaseMaintenance.Private
{
    internal interface IDuplicateIdFixer
    {
        Task CleanUpTableAsync(string connectionString, string table, string primaryKeyColumn, IPartialResult<MaintenanceProgress> partialResult);
    }
}
