/*
 * Declares backup housekeeping by type under a root directory: rotating to keep a given count, and
 * deleting empty backups. BackupType has one value.
 */
#region Imports

#endregion

namespace DatabaseMaintenance.Private
{
    public enum BackupType
    {
        /// <summary>
        /// Saved before maintenance.
        /// </summary>
        PreMaintenance
    }

    internal interface IMaintenanceBackupFileService
    {
        void RotateBackups(BackupType backupType, int backupsToKeep, string backupRootDir);
        void DeleteEmptyBackups(BackupType backupType, string backupRootDir);
    }
}
