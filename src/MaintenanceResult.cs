/*
 * Lists eleven outcomes, with the two Success values last. With implicit numbering
 * DatabaseNotFound is 0, so a default MaintenanceResult is not a success.
 */
namespace DatabaseMaintenance
{
    public enum MaintenanceResult
    {
        DatabaseNotFound,
        SetDatabaseAccessModeFailed,
        ValidationFailed,
        CompressionFailed,
        RebuildFailed,
        BackupFolderCreationFailed,
        BackupFileCreationFailed,
        DatabaseAccessFailed,
        MaintenanceJobFailed,
        Success,
        SuccessByUsingDefaultBackupFolder
    }
}
