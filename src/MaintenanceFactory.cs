/*
 * Wires the maintenance library by hand. One DatabaseService is shared by the database tools, both
 * fixers and every EF state service that the connection-string provider makes. Maintenance
 * receives those tools, the file helpers, the backup and compression services and a fixed list of
 * five jobs. CreateDatabaseTools gives the tools alone, built on a DatabaseService of their own.
 */
namespace DatabaseMaintenance
{
    using System;
    using DatabaseMaintenance.Private;
    using DatabaseMaintenance.Private.MaintenanceScripts;
    using DatabaseMaintenance.Private.MaintenanceScripts.Legacy;
    using DatabaseMaintenance.Private.MaintenanceScripts.Logs;
    using DatabaseMaintenance.Private.MaintenanceScripts.Recording;

    /// <summary>
    /// The public entry: creates the library's classes and joins them as their constructors ask.
    /// </summary>
    public static class MaintenanceFactory
    {
        public static IMaintenance CreateMaintenance()
        {
            var databaseService = new DatabaseService();
            // A factory delegate rather than an instance: each call makes a new EF state service
            // for the connection string it is given.
            var efStateServiceProvider = ConnectionStringEfStateServiceProvider(databaseService);
            var databaseTools = CreateDatabaseTools(databaseService);
            var fileSystemUtils = new FileSystemUtils();
            var constraintsFixer = new ConstraintsFixer(databaseService);
            var duplicateIdFixer = new DuplicateIdFixer(databaseService);
            IMaintenanceJob[] maintenanceJobs =
            {
                new Version001To227(constraintsFixer),
                new Version001To004(efStateServiceProvider, constraintsFixer),
                new Version005To005(efStateServiceProvider, constraintsFixer),
                new Version001To016(constraintsFixer),
                new Version001To023(efStateServiceProvider, duplicateIdFixer)
            };

            // The same fileSystemUtils goes to the backup service and the compressor, and the same
            // databaseTools goes to the compressor and Maintenance.
            return new Maintenance(
                databaseTools,
                fileSystemUtils,
                new MaintenanceBackupService(fileSystemUtils),
                new DatabaseCompressor(fileSystemUtils, databaseTools),
                new MaintenanceBackupFileService(),
                maintenanceJobs);
        }

        public static IDatabaseTools CreateDatabaseTools()
        {
            return CreateDatabaseTools(new DatabaseService());
        }

        private static IDatabaseTools CreateDatabaseTools(DatabaseService databaseService)
        {
            return new DatabaseTools(
                databaseService,
                new AppSettingsSqlFactory(ConnectionStringEfStateServiceProvider(databaseService), transaction => new FbTransactionEfStateService(transaction, databaseService)));
        }

        private static Func<string, IConnectionStringEfStateService> ConnectionStringEfStateServiceProvider(DatabaseService databaseService)
        {
            return connectionString => new ConnectionStringEfStateService(connectionString, databaseService);
        }
    }
}
