/*
 * Rebuilds a Firebird database through a backup-and-restore cycle. It sets the file read-only,
 * validates it, backs it up to a ".fbk" file beside it, closes connections and waits for that file
 * to be released, restores over the original, deletes the backup and sets read-write, then sets
 * page buffers. Each step reports to the partial result before working, and service exceptions or
 * gbak errors become a CompressionException carrying a step-specific MaintenanceResult.
 * CompressAndRebuildAsync catches only that exception type, runs the rollback, and returns the
 * carried result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Axis.Core.Contracts;
using Axis.Core.Logging;
using Axis.Core.Threading;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using JetBrains.Annotations;

namespace DatabaseMaintenance.Private
{
    internal class DatabaseCompressor : IDatabaseCompressor
    {
        /// <summary>
        /// Used to wait for the backup file handle and to retry file deletes with a fixed interval.
        /// </summary>
        private readonly IFileSystemUtils fileSystemUtils;
        /// <summary>
        /// Closes connections between backup and restore and supplies the connection string used
        /// from the restore onward.
        /// </summary>
        private readonly IDatabaseTools databaseTools;

        [UsedImplicitly]
        public DatabaseCompressor([NotNull] IFileSystemUtils fileSystemUtils, [NotNull] IDatabaseTools databaseTools)
        {
            this.fileSystemUtils = fileSystemUtils;
            this.databaseTools = databaseTools;
        }

        /// <summary>
        /// Returns Success only when every step, including SetDatabaseOptions, finishes. On a
        /// CompressionException it rolls back first and then returns that exception's result. Other
        /// exceptions are not caught here and propagate.
        /// </summary>
        public async Task<MaintenanceResult> CompressAndRebuildAsync
        (
            string databaseFilePath,
            string backupFolderPath,
            string connectionString,
            IPartialResult<MaintenanceProgress> partialResult
        )
        {
            Log.Info($"Compress and rebuild {databaseFilePath}");

            // The file must exist before any Firebird service call is made.
            Asserter.Requires(File.Exists(databaseFilePath), "Database file does not exist!");

            // For "C:\data\app.fdb" this gives "C:\data\app.fdb.fbk" in the same folder. It is
            // declared outside the try so the rollback can delete it.
            string compressedDatabaseFilePath = databaseFilePath + ".fbk";
            try
            {
                // The database stays read-only through validation and backup. If no saved copy
                // exists, the rollback is what sets it back to read-write.
                SetDatabaseAccessMode(connectionString, accessModeReadOnly: true, partialResult: partialResult);

                await ValidateAsync(connectionString, partialResult);

                await CompressAsync(connectionString, compressedDatabaseFilePath, partialResult);

                databaseTools.Close(connectionString);

                // The restore below reads this file, so it waits up to 30 seconds for the backup's
                // handle to be released.
                await fileSystemUtils.WaitForFileHandleAsync(compressedDatabaseFilePath, TimeSpan.FromSeconds(30));

                // From here the restore, the read-write switch, the options step and any rollback
                // use this new string instead of the caller's.
                connectionString = databaseTools.GetLatestFirebirdConnectionString(databaseFilePath);

                await RebuildAsync(connectionString, compressedDatabaseFilePath, partialResult);

                // A failed delete here throws Asserter's exception rather than
                // CompressionException, so it bypasses the catch and the read-write step below.
                await RemoveCompressedFileAsync(compressedDatabaseFilePath, partialResult);

                SetDatabaseAccessMode(connectionString, accessModeReadOnly: false, partialResult: partialResult);
            }
            catch (CompressionException e)
            {
                // The saved copy is looked for by file name in the backup folder. For example,
                // "D:\backup" and "C:\data\app.fdb" give "D:\backup\app.fdb"; whether it exists is
                // checked during rollback.
                string backupFilePath = Path.Combine(backupFolderPath, Path.GetFileName(databaseFilePath));
                await AbortMaintenanceAsync
                (
                    databaseFilePath: databaseFilePath,
                    backupFilePath: backupFilePath,
                    compressedFilePath: compressedDatabaseFilePath,
                    connectionString: connectionString,
                    partialResult: partialResult
                );
                return e.MaintenanceResult;
            }

            // Runs only after the whole try succeeded and sits outside it, so a failure here is
            // neither converted nor rolled back.
            SetDatabaseOptions(connectionString, partialResult);

            return MaintenanceResult.Success;
        }

        /// <summary>
        /// Reports the step that matches the requested mode, then switches the mode through the
        /// services API. An FbException is wrapped as SetDatabaseAccessModeFailed so the caller's
        /// single catch handles it like the other steps.
        /// </summary>
        private static void SetDatabaseAccessMode(string connectionString, bool accessModeReadOnly, IPartialResult<MaintenanceProgress> partialResult)
        {
            Log.Info("Setting Database mode to " + accessModeReadOnly);
            var step = accessModeReadOnly
                ? MaintenanceProgressStep.SettingReadOnly
                : MaintenanceProgressStep.SettingReadWrite;
            // Progress shows only the database file name taken from the connection string, not the
            // full string.
            partialResult.Report(step, ToFileName(connectionString));

            var firebirdConfiguration = new FbConfiguration(connectionString);
            try
            {
                firebirdConfiguration.SetAccessMode(accessModeReadOnly);
            }
            catch (FbException e)
            {
                Log.Warn("Setting database mode failed: {0}, requested database mode : {1} ", e, accessModeReadOnly);
                throw new CompressionException(MaintenanceResult.SetDatabaseAccessModeFailed, string.Format(CultureInfo.InvariantCulture, "Failed setting database access mode {0}", accessModeReadOnly), e);
            }
        }

        /// <summary>
        /// Runs a full validation with checksum errors ignored. Only an exception from Execute
        /// marks it failed. The collected service output is reported as text and not inspected for
        /// errors.
        /// </summary>
        private static async Task ValidateAsync(string connectionString, IPartialResult<MaintenanceProgress> partialResult)
        {
            partialResult.Report(MaintenanceProgressStep.ValidatingDatabase, ToFileName(connectionString));

            FbValidation firebirdValidation = new FbValidation(null)
            {
                ConnectionString = connectionString,
                Options = FbValidationFlags.IgnoreChecksum | FbValidationFlags.Full | FbValidationFlags.ValidateDatabase
            };

            // Collects every line the service writes through ServiceOutput; its Results are read
            // after Execute returns.
            var firebirdOutput = new FirebirdOutput();
            firebirdValidation.ServiceOutput += firebirdOutput.HandleOutput;

            Log.Info("Validating database...");
            try
            {
                // Wraps the synchronous Execute so it can be awaited.
                await LongRunningTask.Run(firebirdValidation.Execute);
            }
            catch (FbException e)
            {
                Log.Warn("Database validation failed. {0}", e);
                throw new CompressionException(MaintenanceResult.ValidationFailed, "Database validation failed.", e);
            }

            // Output lines "a" and "b" become a newline, then "a", a newline and "b". An empty
            // output stays empty, so the report gets no stray leading newline.
            string result = string.Join(Environment.NewLine, firebirdOutput.Results);
            if (!string.IsNullOrEmpty(result))
            {
                result = Environment.NewLine + result;
            }

            Log.Info("Database validation completed for " + ToFileName(connectionString));
            partialResult.Report(MaintenanceProgressStep.ValidationCompleted, result);
        }

        /// <summary>
        /// Backs up with garbage collection disabled and verbose output into a single file. It
        /// fails in two ways: an FbException from Execute, or gbak errors found in the output after
        /// Execute returned normally.
        /// </summary>
        private static async Task CompressAsync(string connectionString, string compressedDatabaseFilePath, IPartialResult<MaintenanceProgress> partialResult)
        {
            partialResult.Report(MaintenanceProgressStep.CompressingDatabase, Path.GetFileName(compressedDatabaseFilePath));

            var firebirdBackup = new FbBackup(null)
            {
                ConnectionString = connectionString,
                Verbose = true,
                Options = FbBackupFlags.NoGarbageCollect,
                BackupFiles =
                {
                    new FbBackupFile(compressedDatabaseFilePath, 2048)
                }
            };

            var firebirdOutput = new FirebirdOutput();
            firebirdBackup.ServiceOutput += firebirdOutput.HandleOutput;

            Log.Info("Compressing database");

            try
            {
                await LongRunningTask.Run(firebirdBackup.Execute);
            }
            catch (FbException e)
            {
                Log.Warn("Database compression failed: {0}", e);
                throw new CompressionException(MaintenanceResult.CompressionFailed, "Database compression failed", e);
            }

            // Materialised once so the Any check and the logging loop see the same list.
            var errors = firebirdOutput.GbakErrors.ToList();
            if (errors.Any())
            {
                Log.Warn("Database compression failed due to gbak errors.");
                errors.ForEach
                (
                    error => { Log.Warn(error); }
                );

                throw new CompressionException(MaintenanceResult.CompressionFailed, "Database compression failed due to gbak errors.");
            }

            Log.Info("Database compression completed for " + compressedDatabaseFilePath);

            partialResult.Report(MaintenanceProgressStep.CompressionCompleted);
        }

        /// <summary>
        /// Restores the backup over the database named in the connection string, with Replace,
        /// using a page size of 16384 bytes. It has the same two failure paths as CompressAsync,
        /// both mapped to RebuildFailed.
        /// </summary>
        private static async Task RebuildAsync
        (
            string connectionString,
            string compressedDatabaseFilePath,
            IPartialResult<MaintenanceProgress> partialResult
        )
        {
            partialResult.Report(MaintenanceProgressStep.RebuildingDatabase, ToFileName(connectionString));

            var firebirdRestore = new FbRestore(null)
            {
                ConnectionString = connectionString,
                Verbose = true,
                Options = FbRestoreFlags.Replace,
                PageSize = 16384,
                BackupFiles =
                {
                    new FbBackupFile(compressedDatabaseFilePath, 2048)
                }
            };

            var firebirdOutput = new FirebirdOutput();
            firebirdRestore.ServiceOutput += firebirdOutput.HandleOutput;

            Log.Info("Rebuilding database... for path '{0}' and database '{1}'", compressedDatabaseFilePath, ToFileName(connectionString));
            try
            {
                await LongRunningTask.Run(firebirdRestore.Execute);
            }
            catch (FbException e)
            {
                Log.Warn("Database rebuild failed: {0}", e);
                throw new CompressionException(MaintenanceResult.RebuildFailed, "Database rebuild failed", e);
            }

            Log.Info("Rebuilding finished ");

            var errors = firebirdOutput.GbakErrors.ToList();
            if (errors.Any())
            {
                Log.Warn("Database rebuild failed due to gbak errors.");
                errors.ForEach
                (
                    error => { Log.Warn(error); }
                );

                throw new CompressionException(MaintenanceResult.RebuildFailed, "Database rebuild failed due to gbak errors.");
            }

            Log.Info("Database Rebuild completed for " + compressedDatabaseFilePath);

            partialResult.Report(MaintenanceProgressStep.RebuildCompleted);
        }

        /// <summary>
        /// Tries up to 10 deletes 1000 ms apart, about ten seconds in all. It is an instance method
        /// because it needs fileSystemUtils.
        /// </summary>
        private async Task RemoveCompressedFileAsync(string compressedDatabaseFilePath, IPartialResult<MaintenanceProgress> partialResult)
        {
            Log.Info("Start");

            partialResult.Report(MaintenanceProgressStep.RemovingCompressedFile, Path.GetFileName(compressedDatabaseFilePath));

            bool deleteSucceeded = await fileSystemUtils.TryDeleteFileAsync
            (
                compressedDatabaseFilePath,
                maxAttempts: 10,
                interval: TimeSpan.FromMilliseconds(1000)
            );

            Log.Info($"End {deleteSucceeded}");
            if (!deleteSucceeded)
            {
                throw Asserter.FailException("Failed to delete file.");
            }

            Log.Info("Removing " + compressedDatabaseFilePath + " completed.");
        }

        /// <summary>
        /// Sets the page buffer count to 0 through the services API. No exception here is caught or
        /// mapped to a MaintenanceResult.
        /// </summary>
        private static void SetDatabaseOptions(string connectionString, IPartialResult<MaintenanceProgress> partialResult)
        {
            partialResult.Report(MaintenanceProgressStep.SettingDatabaseOptions);
            var configuration = new FbConfiguration(connectionString);
            configuration.SetPageBuffers(0);
        }

        /// <summary>
        /// Rollback: deletes the damaged database and the temporary backup, then copies the saved
        /// file back. The database is deleted only when a saved copy exists, so the file is never
        /// removed with nothing to replace it; without a saved copy it is set back to read-write.
        /// </summary>
        private async Task AbortMaintenanceAsync
        (
            string databaseFilePath,
            string backupFilePath,
            string compressedFilePath,
            string connectionString,
            IPartialResult<MaintenanceProgress> partialResult,
            bool restoreFromBackup = true
        )
        {
            // With 300 attempts at this interval, each delete below may retry for about five
            // minutes.
            TimeSpan interval = TimeSpan.FromSeconds(1);

            Log.Info("Maintenance has been aborted. The database is left unmodified.");
            partialResult.Report(MaintenanceProgressStep.AbortingMaintenance);

            // When false, only the abort report happens; nothing is deleted, copied or switched
            // back.
            if (!restoreFromBackup)
            {
                return;
            }

            // A delete that still fails after all attempts throws from inside the caller's catch,
            // so the step's failure result is never returned.
            if (File.Exists(databaseFilePath) && File.Exists(backupFilePath))
            {
                if (!await fileSystemUtils.TryDeleteFileAsync(databaseFilePath, maxAttempts: 300, interval: interval))
                {
                    throw Asserter.FailException("Failed to delete file.");
                }
            }

            // This also runs when the failure came before the backup step, so how
            // TryDeleteFileAsync treats a missing file decides whether the rollback continues.
            if (!await fileSystemUtils.TryDeleteFileAsync(compressedFilePath, maxAttempts: 300, interval: interval))
            {
                throw Asserter.FailException("Failed to delete file.");
            }

            if (File.Exists(backupFilePath))
            {
                Log.Info("Copy \"{0}\" to \"{1}\"", backupFilePath, databaseFilePath);
                // File.Copy without overwrite throws if the target exists. The earlier delete,
                // which runs whenever both files exist, clears the target first.
                File.Copy(backupFilePath, databaseFilePath);
            }
            else if (File.Exists(databaseFilePath))
            {
                try
                {
                    // Uses whichever connection string was current when the failure happened: the
                    // caller's, or the one fetched after closing connections.
                    SetDatabaseAccessMode(connectionString, accessModeReadOnly: false, partialResult: partialResult);
                }
                catch (CompressionException)
                {
                    // Already logged; the result of the failed step is returned.
                }
            }
        }

        /// <summary>
        /// Parses the connection string and keeps only the file name of its Database value. For
        /// example, Database=C:\data\app.fdb gives "app.fdb".
        /// </summary>
        private static string ToFileName(string connectionString)
        {
            var fbConnectionStringBuilder = new FbConnectionStringBuilder(connectionString);
            return Path.GetFileName(fbConnectionStringBuilder.Database);
        }
    }
}
