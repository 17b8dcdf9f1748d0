/*
 * Runs foreign-key cleanup for versions 1 to 227 of the legacy database. It reports
 * CleaningUpForeignKeys, has the constraints fixer clean five child and parent column pairs in a
 * fixed order, then reports completion. A ConstraintCleanupException from any pair is logged as a
 * warning and skips the remaining pairs, yet the completion step is still reported.
 */
#region Imports

using System;
using Axis.Core.Logging;
using System.Threading.Tasks;
using Axis.Core.Threading;

#endregion

namespace DatabaseMaintenance.Private.MaintenanceScripts.Legacy
{
    internal class Version001To227 : ILegacyMaintenanceJob
    {
        private readonly IConstraintsFixer constraintsFixer;

        public Version001To227(IConstraintsFixer constraintsFixer)
        {
            this.constraintsFixer = constraintsFixer;
        }

        public string JobName => nameof(Version001To227);

        public int From => 1;
        public int To => 227;

        public async Task ExecuteAsync(string connectionString, IPartialResult<MaintenanceProgress> partialResult)
        {
            partialResult.Report(MaintenanceProgressStep.CleaningUpForeignKeys);

            // One try wraps all five calls, so a failure stops the later pairs. Any other
            // exception type propagates, and then CleanUpForeignKeysCompleted is not reported.
            try
            {
                await constraintsFixer.CleanUpTableAsync(connectionString, "ALARMKEYVALUE.ALARM_ID", "ALARM.ALARM_ID", partialResult);
                await constraintsFixer.CleanUpTableAsync(connectionString, "ALARMSEQUENCEIDS.ID", "ALARM.ALARM_ID", partialResult);
                await constraintsFixer.CleanUpTableAsync(connectionString, "LOGKEYVALUE.LOG_ID", "LOGOBJECT.LOG_ID", partialResult);
                await constraintsFixer.CleanUpTableAsync(connectionString, "FILE_SEQ.SEQ_ID", "RECORDING_SEQUENCE.RECORDING_SEQUENCE_ID", partialResult);

                // FILE_SEQ is checked against two parents: its SEQ_ID first, then its FILE_ID.
                await constraintsFixer.CleanUpTableAsync(connectionString, "FILE_SEQ.FILE_ID", "RECORDING_FILE.RECORDING_FILE_ID", partialResult);
            }
            catch (ConstraintCleanupException e)
            {
                Log.Warn($"Error in constraint cleanup: {e.Message}");
            }

            partialResult.Report(MaintenanceProgressStep.CleanUpForeignKeysCompleted);
        }
    }
}
