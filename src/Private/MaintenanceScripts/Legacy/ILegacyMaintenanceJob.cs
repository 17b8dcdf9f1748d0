namespace DatabaseMaintenance.Private.MaintenanceScripts.Legacy
{
    /// <summary>
    /// Marks the jobs that Maintenance selects for this type of database.
    /// </summary>
    internal interface ILegacyMaintenanceJob : IMaintenanceJob
    {
    }
}
