/*
 * Runs the inherited state service's scalar queries against one connection string fixed at
 * construction, passing each query with that string to the database service.
 */
namespace DatabaseMaintenance.Private
{
    using System;
    using System.Threading.Tasks;

    internal class ConnectionStringEfStateService : EfStateService, IConnectionStringEfStateService
    {
        private readonly string connectionString;

        public ConnectionStringEfStateService(string connectionString, IDatabaseService databaseService)
            : base(databaseService)
        {
            this.connectionString = connectionString;
        }

        protected override Task<T> ExecuteScalarAsync<T>(FormattableString sql)
        {
            return this.databaseService.ExecuteScalarAsync<T>(this.connectionString, sql);
        }
    }
}
