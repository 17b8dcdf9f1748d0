/*
 * Holds the input for starting maintenance: a database path, the directory for logs and which
 * caller started it, all fixed at construction.
 */
namespace DatabaseMaintenance
{
    public class MaintenanceParameters
    {
        public MaintenanceParameters(string databasePath, string logDirectory, MaintenanceCaller callerOrigin)
        {
            this.DatabasePath = databasePath;
            this.LogDirectory = logDirectory;
            this.CallerOrigin = callerOrigin;
        }

        public string DatabasePath { get; }

        public string LogDirectory { get; }

        public MaintenanceCaller CallerOrigin { get; }
    }
}
