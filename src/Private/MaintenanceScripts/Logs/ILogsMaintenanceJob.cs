namespace DatabaseMaintenance.Private.MaintenanceScripts.Logs
{
    /// <summary>
    /// Marks the jobs that Maintenance selects for this type of database.
    /// </summary>
    internal interface ILogsMaintenanceJob : IMaintenanceJob
    {
    }
}
