/*
 * Carries what one maintenance run needs: the jobs, which database and its file path, its size, a
 * minimum version, an estimated maximum time, the log directory and who started it.
 */
namespace DatabaseMaintenance
{
    using System;
    using System.Collections.Generic;
    using DatabaseMaintenance.Private.MaintenanceScripts;

    public class MaintenanceInfo
    {
        public MaintenanceInfo(IEnumerable<IMaintenanceJob> maintenanceJobs, DatabaseSource databaseSource, string databaseFilePath, Version minimumOdsVersion, double estimatedMaxTime, long databaseSize, string logDirectory, MaintenanceCaller callerOrigin)
        {
            this.MaintenanceJobs = maintenanceJobs;
            this.DatabaseSource = databaseSource;
            this.DatabaseFilePath = databaseFilePath;
            this.DatabaseSize = databaseSize;
            this.EstimatedMaxTime = estimatedMaxTime;
            this.MinimumOdsVersion = minimumOdsVersion;
            this.LogDirectory = logDirectory;
            this.CallerOrigin = callerOrigin;
        }

        public IEnumerable<IMaintenanceJob> MaintenanceJobs { get; }

        public DatabaseSource DatabaseSource { get; }

        /// <summary>
        /// The file path and caller origin can be changed after construction; all other values stay
        /// as the constructor set them.
        /// </summary>
        public string DatabaseFilePath { get; set; }

        public string LogDirectory { get; }

        public MaintenanceCaller CallerOrigin { get; set; }

        public Version MinimumOdsVersion { get; }

        public double EstimatedMaxTime { get; }

        public long DatabaseSize { get; }
    }
}
