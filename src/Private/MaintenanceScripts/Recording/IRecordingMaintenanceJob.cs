namespace DatabaseMaintenance.Private.MaintenanceScripts.Recording
{
    /// <summary>
    /// Marks the jobs that Maintenance selects for this type of database.
    /// </summary>
    internal interface IRecordingMaintenanceJob : IMaintenanceJob
    {
    }
}
