/*
 * Runs foreign-key cleanup for log databases at versions 1 to 4. The table names depend on whether
 * any Entity Framework migration has been applied. Without migrations, two alarm pairs are cleaned
 * first, and then a log pair runs on either schema. Cleanup errors become a warning, and
 * completion is still reported.
 */
#region Imports

using System;
using Axis.Core.Logging;
using System.Threading.Tasks;
using Axis.Core.Threading;

#endregion

namespace DatabaseMaintenance.Private.MaintenanceScripts.Logs
{
    internal class Version001To004 : ILogsMaintenanceJob
    {
        private readonly Func<string, IEfStateService> efStateServiceProvider;
        private readonly IConstraintsFixer constraintsFixer;

        /// <summary>
        /// The provider yields the connection-string variant; delegate covariance lets it be stored
        /// as Func&lt;string, IEfStateService&gt;. It is called once per ExecuteAsync.
        /// </summary>
        public Version001To004(Func<string, IConnectionStringEfStateService> efStateServiceProvider, IConstraintsFixer constraintsFixer)
        {
            this.efStateServiceProvider = efStateServiceProvider;
            this.constraintsFixer = constraintsFixer;
        }

        public string JobName => nameof(Version001To004);

        public int From => 1;
        public int To => 4;

        public async Task ExecuteAsync(string connectionString, IPartialResult<MaintenanceProgress> partialResult)
        {
            partialResult.Report(MaintenanceProgressStep.CleaningUpForeignKeys);

            // This check runs outside the try, so its failure propagates and no completion step is
            // reported.
            var efMigrationsApplied = await efStateServiceProvider(connectionString).AnyMigrationAppliedAsync();

            try
            {
                // Alarm tables are cleaned only on the pre-migration schema.
                if (!efMigrationsApplied)
                {
                    await constraintsFixer.CleanUpTableAsync(connectionString, "ALARMKEYVALUE.ALARM_ID", "ALARM.ALARM_ID", partialResult);
                    await constraintsFixer.CleanUpTableAsync(connectionString, "ALARMSEQUENCEIDS.ID", "ALARM.ALARM_ID", partialResult);
                }

                // Example: with migrations applied, the pair is LOG_DATA.LOG_ID against LOG.ID;
                // otherwise it is LOGKEYVALUE.LOG_ID against LOGOBJECT.LOG_ID.
                await constraintsFixer.CleanUpTableAsync(
                    connectionString,
                    efMigrationsApplied ? "LOG_DATA.LOG_ID" : "LOGKEYVALUE.LOG_ID",
                    efMigrationsApplied ? "LOG.ID" : "LOGOBJECT.LOG_ID",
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
