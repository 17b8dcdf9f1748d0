/*
 * Enumerates the progress steps reported during maintenance, mostly as start and completed pairs
 * such as CleaningUpForeignKeys and CleanUpForeignKeysCompleted, which the jobs report around
 * their cleanup. The values are implicit, so reordering the members changes their numbers.
 */
namespace DatabaseMaintenance
{
    public enum MaintenanceProgressStep
    {
        ValidatingDatabase,
        ValidationCompleted,
        CreatingBackupFile,
        CreateBackupFileCompleted,
        CleaningUpForeignKeys,
        ForeignKeyViolationsFound,
        CleanUpForeignKeysCompleted,
        CompressingDatabase,
        CompressionCompleted,
        RebuildingDatabase,
        RebuildCompleted,
        SettingReadOnly,
        SettingReadWrite,
        AbortingMaintenance,
        RemovingCompressedFile,
        SettingDatabaseOptions,
        InvalidFirmwareEntriesFound,
        CleaningUpDuplicatePrimaryKeys,
        PrimaryKeyViolationsFound,
        CleaningUpDuplicatePrimaryKeysCompleted
    }
}
