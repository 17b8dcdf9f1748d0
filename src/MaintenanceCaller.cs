/*
 * Enumerates maintenance callers with explicit values 0 to 3; Unknown is 0, which is also the
 * enum's default.
 */
namespace DatabaseMaintenance
{
    public enum MaintenanceCaller
    {
        Unknown = 0,
        AcsSetup = 1,
        StandaloneDatabaseMaintainer = 2,
        AcsServiceControl = 3
    }
}
