namespace DatabaseMaintenance.Private.MaintenanceScripts.Main
{
    /// <summary>
    /// Marks the jobs that Maintenance selects for this type of database.
    /// </summary>
    internal interface IMainMaintenanceJob : IMaintenanceJob
    {
    }
}
