/*
 * Runs foreign-key cleanup for log databases at version 5 only. Whether any Entity Framework
 * migration has been applied decides the table names. Before migrations, the alarm tables are
 * checked against LOGBASE and ALARM, and then a log-data pair runs in both cases.
 * ConstraintCleanupException is caught and logged, and the completion step follows either way.
 */
#region Imports

using System;
using Axis.Core.Logging;
using System.Threading.Tasks;
using Axis.Core.Threading;

#endregion

namespace DatabaseMaintenance.Private.MaintenanceScripts.Logs
{
    internal class Version005To005 : ILogsMaintenanceJob
    {
        private readonly Func<string, IEfStateService> efStateServiceProvider;
        private readonly IConstraintsFixer constraintsFixer;

        public Version005To005(Func<string, IConnectionStringEfStateService> efStateServiceProvider, IConstraintsFixer constraintsFixer)
        {
            this.efStateServiceProvider = efStateServiceProvider;
            this.constraintsFixer = constraintsFixer;
        }

        public string JobName => nameof(Version005To005);

        public int From => 5;
        public int To => 5;

        public async Task ExecuteAsync(string connectionString, IPartialResult<MaintenanceProgress> partialResult)
        {
            partialResult.Report(MaintenanceProgressStep.CleaningUpForeignKeys);

            // Awaited before the try, so an error while reading migration state propagates and
            // skips the completion report.
            var efMigrationsApplied = await efStateServiceProvider(connectionString).AnyMigrationAppliedAsync();

            try
            {
                if (!efMigrationsApplied)
                {
                    // Here ALARM.ALARM_ID is treated as the child of LOGBASE.LOG_ID, unlike the
                    // version 1 to 4 job, where ALARM is the parent of ALARMKEYVALUE.
                    await constraintsFixer.CleanUpTableAsync(connectionString, "ALARM.ALARM_ID", "LOGBASE.LOG_ID", partialResult);
                    await constraintsFixer.CleanUpTableAsync(connectionString, "ALARMSEQUENCEIDS.ID", "ALARM.ALARM_ID", partialResult);
                }

                // Example: with no migration applied, LOGDATA.LOG_ID is checked against
                // LOGBASE.LOG_ID; with migrations applied, LOG_DATA.LOG_ID is checked against
                // LOG.ID.
                await constraintsFixer.CleanUpTableAsync(
                    connectionString,
                    efMigrationsApplied ? "LOG_DATA.LOG_ID" : "LOGDATA.LOG_ID",
                    efMigrationsApplied ? "LOG.ID" : "LOGBASE.LOG_ID",
                    partialResult
                );
            }
            catch (ConstraintCleanupException)
            {
                Log.Warn("An error occurred when fixing constraints for log database.");
            }

            partialResult.Report(MaintenanceProgressStep.CleanUpForeignKeysCompleted);
        }
    }
}
