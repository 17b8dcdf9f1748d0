/*
 * Runs duplicate primary-key cleanup on RECORDING_FILE for recording databases at versions 1 to
 * 23. It checks one specific migration id to choose the key column name, then calls the duplicate
 * fixer once between the start and completion reports. A ConstraintCleanupException is logged with
 * its full text, and completion is still reported.
 */
#region Imports

using System;
using Axis.Core.Logging;
using System.Threading.Tasks;
using Axis.Core.Threading;

#endregion

namespace DatabaseMaintenance.Private.MaintenanceScripts.Recording
{
    internal class Version001To023 : IRecordingMaintenanceJob
    {
        private readonly Func<string, IEfStateService> efStateServiceProvider;
        private readonly IDuplicateIdFixer duplicateIdFixer;

        public Version001To023(Func<string, IConnectionStringEfStateService> efStateServiceProvider, IDuplicateIdFixer duplicateIdFixer)
        {
            this.efStateServiceProvider = efStateServiceProvider;
            this.duplicateIdFixer = duplicateIdFixer;
        }

        public string JobName => nameof(Version001To023);

        public int From => 1;
        public int To => 23;

        public async Task ExecuteAsync(string connectionString, IPartialResult<MaintenanceProgress> partialResult)
        {
            partialResult.Report(MaintenanceProgressStep.CleaningUpDuplicatePrimaryKeys);

            // Only this single migration id is checked, not whether any migration exists. If it is
            // present the key column is ID, otherwise RECORDING_FILE_ID.
            var hasMigration = await efStateServiceProvider(connectionString).HasMigrationAsync("20230307084714_MigrateRemainingSchema");

            try
            {
                await duplicateIdFixer.CleanUpTableAsync(connectionString, "RECORDING_FILE", hasMigration ? "ID" : "RECORDING_FILE_ID", partialResult);
            }
            catch (ConstraintCleanupException e)
            {
                // Interpolating {e} uses e.ToString(), so the warning includes the exception type
                // and stack trace, not just the message.
                Log.Warn($"An error occurred when fixing duplicate ids for recording database. {e}");
            }

            partialResult.Report(MaintenanceProgressStep.CleaningUpDuplicatePrimaryKeysCompleted);
        }
    }
}
