/*
 * Declares database helper operations over Firebird databases. Three members take a database file
 * path, and two of those return a connection string. Most of the others take a connection string,
 * and some of them run synchronously while others return tasks.
 */
#region Imports

using System;
using System.Threading.Tasks;

#endregion

namespace DatabaseMaintenance
{
    public interface IDatabaseTools
    {
        /// <summary>
        /// Takes a size as a long and returns a double; this contract does not fix the unit of
        /// either value.
        /// </summary>
        double EstimateMaxMaintenanceTime(long databaseSize);
        string GetConnectionString(string databaseFilePath);
        string GetLatestFirebirdConnectionString(string databaseFilePath);
        Version GetOdsVersion(string connectionString);
        void LogDatabaseInformation(string connectionString);
        Task ResetServerShutdownStatusAsync(string connectionString);
        Task IncreaseMaintenanceCallerCountersAsync(string connectionString, MaintenanceCaller callerOrigin);
        void Close(string connectionString);
        Task<int> GetDbVersionAsync(string connectionString);
        Task ClearServerIdAsync(string databaseFilePath);
    }
}
