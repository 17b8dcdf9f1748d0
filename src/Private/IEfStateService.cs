/*
 * Queries Entity Framework migration state: whether any migration is applied, or whether a given
 * migration id is. The two empty sub-interfaces add no members but let callers request a variant
 * by type.
 */
#region Imports

using System.Threading.Tasks;

#endregion

namespace DatabaseMaintenance.Private
{
    internal interface IEfStateService
    {
        Task<bool> AnyMigrationAppliedAsync();
        Task<bool> HasMigrationAsync(string migrationId);
    }

    internal interface IConnectionStringEfStateService : IEfStateService
    {
    }

    internal interface IFbTransactionEfStateService : IEfStateService
    {
    }
}
