/*
 * Creates the timestamped pre-maintenance backup folder and the backup archive inside it.
 * CreateBackupFolder must run first. It tries the backup directory configured in the registry for
 * the caller, and falls back to a backup subfolder next to the database. CreateBackupFileAsync
 * then copies the database into the folder that CreateBackupFolder produced, zips that folder
 * beside itself and deletes the folder.
 */
namespace DatabaseMaintenance.Private
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Threading.Tasks;
    using Axis.Core.Contracts;
    using Axis.Core.Logging;
    using Axis.Core.Threading;
    using Microsoft.Win32;

    internal class MaintenanceBackupService : IMaintenanceBackupService
    {
        private readonly IFileSystemUtils fileSystemUtils;

        public MaintenanceBackupService(IFileSystemUtils fileSystemUtils)
        {
            this.fileSystemUtils = fileSystemUtils;
        }

        public MaintenanceResult CreateBackupFolder(MaintenanceInfo maintenanceInfo, out string timestampedBackupFolderPath)
        {
            // With no database path there is no fallback location either, so the out path is null
            // and the call fails at once.
            if (maintenanceInfo?.DatabaseFilePath == null)
            {
                timestampedBackupFolderPath = null;
                return MaintenanceResult.BackupFolderCreationFailed;
            }

            string backupFolderPath = GetRegistryBackupDir(maintenanceInfo.CallerOrigin);

            bool result = TryCreateTimestampedBackupFolder(backupFolderPath, out timestampedBackupFolderPath);

            bool usingFallbackBackupFolder = false;
            if (!result)
            {
                // Used when the registry gives no path, including for the standalone caller, or
                // when the folder cannot be created there.
                backupFolderPath = Path.Combine(Path.GetDirectoryName(maintenanceInfo.DatabaseFilePath), "backup");
                result = TryCreateTimestampedBackupFolder(backupFolderPath, out timestampedBackupFolderPath);
                usingFallbackBackupFolder = true;
            }

            if (!result)
            {
                return MaintenanceResult.BackupFolderCreationFailed;
            }

            return usingFallbackBackupFolder ? MaintenanceResult.SuccessByUsingDefaultBackupFolder : MaintenanceResult.Success;
        }

        public async Task<MaintenanceResult> CreateBackupFileAsync(string databaseFilePath, string backupFolderPath, IPartialResult<MaintenanceProgress> partialResult)
        {
            // The copy keeps the database file name, for example MAIN.FDB inside
            // PreMaintenance_<timestamp>, which is later zipped to PreMaintenance_<timestamp>.zip.
            var backupFile = Path.Combine(backupFolderPath, Path.GetFileName(databaseFilePath));

            partialResult.Report(MaintenanceProgressStep.CreatingBackupFile, Path.GetFileName(backupFile));

            if (!await this.fileSystemUtils.BackupFileAsync(databaseFilePath, backupFile).ConfigureAwait(false))
            {
                return MaintenanceResult.BackupFileCreationFailed;
            }

            // CreateArchiveAsync only logs archive failures, so the result is still Success and
            // the unzipped folder then stays in place.
            await CreateArchiveAsync(backupFolderPath);

            partialResult.Report(MaintenanceProgressStep.CreateBackupFileCompleted);

            return MaintenanceResult.Success;
        }

        private static string GetRegistryBackupDir(MaintenanceCaller callerOrigin)
        {
            string productName;
            // Setup and service control read the same product key, the standalone caller has no
            // configured folder, and any other value throws.
            switch (callerOrigin)
            {
                case MaintenanceCaller.StandaloneDatabaseMaintainer:
                    return null;
                case MaintenanceCaller.AcsSetup:
                case MaintenanceCaller.AcsServiceControl:
                    productName = "AXIS Camera Station Server";
                    break;
                default:
                    throw Asserter.FailException("Unknown MaintenanceCaller");
            }

            try
            {
                var regPath = @"SOFTWARE\Axis Communications\" + productName;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath))
                {
                    // A missing key, or a value that is not a string, gives null, which makes the
                    // caller use the fallback folder.
                    return key?.GetValue("BackupDir") as string;
                }
            }
            catch (Exception ex) when (ex.IsNotFatal())
            {
                Log.Warn($"Unable to get backup folder. {ex}");
                return null;
            }
        }

        private bool TryCreateTimestampedBackupFolder(string backupFolderPath, out string timestampedBackupFolderPath)
        {
            // Assigned first so that every return path sets it; it stays empty when the root is
            // null.
            timestampedBackupFolderPath = string.Empty;

            if (backupFolderPath == null)
            {
                return false;
            }

            try
            {
                // Uses local time with milliseconds in the invariant culture, which separates
                // passes even within the same second. The PreMaintenance_ prefix is what
                // MaintenanceBackupFileService matches.
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss.fff", CultureInfo.InvariantCulture);
                string suffix = string.Format(CultureInfo.InvariantCulture, "PreMaintenance_{0}", timestamp);
                timestampedBackupFolderPath = Path.Combine(backupFolderPath, suffix);

                Log.Info($"Trying to create backup folder using {timestampedBackupFolderPath}");
                return this.fileSystemUtils.EnsureFolderExists(timestampedBackupFolderPath);
            }
            catch (Exception ex) when (ex.IsNotFatal())
            {
                Log.Warn($"Cannot create backup folder, {ex}");
                return false;
            }
        }

        private static Task CreateArchiveAsync(string backupFolderPath)
        {
            return LongRunningTask.Run(() =>
            {
                try
                {
                    // Directory.Delete runs only after the zip was created, so a failed zip leaves
                    // the folder in place; every exception, not just non-fatal ones, is caught and
                    // logged.
                    var backupArchivePath = backupFolderPath + ".zip";
                    ZipFile.CreateFromDirectory(backupFolderPath, backupArchivePath);
                    Directory.Delete(backupFolderPath, true);
                }
                catch (Exception e)
                {
                    Log.Warn($"Archive creation for {backupFolderPath} failed: {e}");
                }
            });
        }
    }
}
