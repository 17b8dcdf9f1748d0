/*
 * Enumerates four database sources; the values have no explicit numbers, so they run 0 to 3.
 */
#region Imports

#endregion

namespace DatabaseMaintenance
{
    public enum DatabaseSource
    {
        Main,
        Logs,
        Recordings,
        Acs4Licenses
    }
}
