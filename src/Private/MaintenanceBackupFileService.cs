/*
 * Finds pre-maintenance backups under a backup root and deletes them. A backup is either a legacy
 * folder or a zip archive whose name starts with the backup type's prefix. Rotation sorts both
 * kinds together by path and removes the oldest beyond a keep count. The empty-backup cleanup only
 * touches folders that hold no database file. Deletion failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Axis.Core.Logging;
using Axis.Core.Text;
using Axis.Core.Contracts;
namespace DatabaseMaintenance.Private
{
    internal class MaintenanceBackupFileService : IMaintenanceBackupFileService
    {
        private const string DatabaseFilePattern = "*.FDB";
        private const string ArchiveFileSuffix = ".zip";

        public void RotateBackups(BackupType backupType, int backupsToKeep, string backupRootDir)
        {
            List<string> backups = GetAllBackups(backupType, backupRootDir);
            // Entries are removed from the start of the sorted list. With 12 backups and 9 to
            // keep, indices 0 to 2 go; with 5 backups, Max gives 0 and nothing is removed.
            int removeCount = Math.Max(0, backups.Count - backupsToKeep);
            var removed = 0;
            Log.Info(
                $"Rotating backups of type {backupType}. " +
                $"There are {removeCount} backups we can remove.");
            for (var i = 0; i < removeCount; ++i)
            {
                // A failed removal is logged and not counted, and the loop does not pick a further
                // entry to make up for it.
                if (this.TryRemoveBackup(backups[i]))
                {
                    removed++;
                }
            }

            Log.Info($"Removed {removed} backups of type {backupType} from the system.");
        }

        public void DeleteEmptyBackups(BackupType backupType, string backupRootDir)
        {
            IEnumerable<string> legacyBackupFolders = GetLegacyBackupFolders(backupType, backupRootDir);
            foreach (string backup in legacyBackupFolders)
            {
                // Only the folder's top level is searched for *.FDB files. A folder without one is
                // deleted recursively, and a failed delete is logged.
                if (!Directory.GetFiles(backup, DatabaseFilePattern).Any() && !TryDeleteDirectory(backup, true))
                {
                    Log.Warn($"Couldn't remove old backup folder {backup}.");
                }
            }
        }

        private List<string> GetAllBackups(BackupType backupType, string backupRootDir)
        {
            IEnumerable<string> legacyBackupFolders = GetLegacyBackupFolders(backupType, backupRootDir);
            IEnumerable<string> archiveFiles = GetBackupArchiveFiles(backupType, backupRootDir);

            // The timestamp in the names sorts alphabetically in the same order as by time, so
            // under one root the oldest backups come first; case is ignored.
            return legacyBackupFolders.Concat(archiveFiles).OrderBy(filename => filename, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private IEnumerable<string> GetLegacyBackupFolders(BackupType backupType, string backupRootDir)
        {
            // A missing backup root yields no entries instead of letting Directory.GetDirectories
            // throw.
            if (!Directory.Exists(backupRootDir))
            {
                return new List<string>();
            }

            var prefix = GetFolderPrefix(backupType);
            return Directory.GetDirectories(backupRootDir, Txt.I($"{prefix}*"));
        }

        private IEnumerable<string> GetBackupArchiveFiles(BackupType backupType, string backupRootDir)
        {
            if (!Directory.Exists(backupRootDir))
            {
                return new List<string>();
            }

            var prefix = GetFolderPrefix(backupType);
            // Matches names such as PreMaintenance_<timestamp>.zip directly in the root only.
            return Directory.GetFiles(backupRootDir, Txt.I($"{prefix}*{ArchiveFileSuffix}"));
        }

        private bool TryRemoveBackup(string backup)
        {
            var attr = File.GetAttributes(backup);
            // The attributes tell a legacy backup folder, which is deleted with its contents,
            // apart from an archive file.
            if (attr.HasFlag(FileAttributes.Directory))
            {
                try
                {
                    Directory.Delete(backup, true);
                }
                catch (Exception e) when (e.IsNotFatal())
                {
                    Log.Warn($"Couldn't remove folder {backup}, due to \"{e.Message}\".");
                    return false;
                }
            }
            else
            {
                try
                {
                    File.Delete(backup);
                }
                catch (Exception e) when (e.IsNotFatal())
                {
                    Log.Warn($"Couldn't remove archive {backup}, due to \"{e.Message}\".");
                    return false;
                }
            }

            return true;
        }

        private static string GetFolderPrefix(BackupType backupType)
        {
            // Only PreMaintenance has a prefix; for other values Asserter.Fail is called and, if
            // execution continues, the placeholder is returned.
            var prefix = "Unknown";
            switch (backupType)
            {
                case BackupType.PreMaintenance:
                    prefix = "PreMaintenance";
                    break;
                default:
                    Asserter.Fail("Unknown backup type");
                    break;
            }

            return prefix;
        }

        private static bool TryDeleteDirectory(string path, bool recursive)
        {
            try
            {
                // A blank path returns false without any delete attempt; non-fatal errors are
                // logged at debug level and also return false.
                if (string.IsNullOrWhiteSpace(path))
                {
                    return false;
                }

                Directory.Delete(path, recursive);
            }
            catch (Exception e) when (e.IsNotFatal())
            {
                Log.Debug("Couldn't delete directory " + path + ".", e);
                return false;
            }

            return true;
        }
    }
}
