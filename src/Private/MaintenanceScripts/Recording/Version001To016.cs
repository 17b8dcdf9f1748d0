/*
 * Maintenance job for recording databases at stored versions 1 to 16 inclusive. It cleans up the
 * links from two FILE_SEQ columns to RECORDING_SEQUENCE and RECORDING_FILE through the constraints
 * fixer, and reports progress before and after.
 */
using System.Threading.Tasks;
using Axis.Core.Logging;
using Axis.Core.Threading;
namespace DatabaseMaintenance.Private.MaintenanceScripts.Recording
{
    internal class Version001To016 : IRecordingMaintenanceJob
    {
        private readonly IConstraintsFixer constraintsFixer;

        public Version001To016(
            IConstraintsFixer constraintsFixer)
        {
            this.constraintsFixer = constraintsFixer;
        }

        public string JobName => nameof(Version001To016);

        public int From => 1;

        public int To => 16;

        public async Task ExecuteAsync(string connectionString, IPartialResult<MaintenanceProgress> partialResult)
        {
            partialResult.Report(MaintenanceProgressStep.CleaningUpForeignKeys);

            try
            {
                // If the first cleanup throws ConstraintCleanupException, the second is skipped.
                // That exception is logged and swallowed, so the job still reports completion and
                // does not fail the pass, while other exceptions propagate to the job runner.
                await this.constraintsFixer
                    .CleanUpTableAsync(connectionString, "FILE_SEQ.SEQ_ID", "RECORDING_SEQUENCE.RECORDING_SEQUENCE_ID", partialResult)
                    .ConfigureAwait(false);

                await this.constraintsFixer
                    .CleanUpTableAsync(connectionString, "FILE_SEQ.FILE_ID", "RECORDING_FILE.RECORDING_FILE_ID", partialResult)
                    .ConfigureAwait(false);
            }
            catch (ConstraintCleanupException e)
            {
                Log.Warn($"An error occurred when fixing constraints for recording database. {e}");
            }

            partialResult.Report(MaintenanceProgressStep.CleanUpForeignKeysCompleted);
        }
    }
}
