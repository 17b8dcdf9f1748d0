/*
 * Pairs a progress step with its output values; when no values are passed, the params array leaves
 * Output empty rather than null.
 */
namespace DatabaseMaintenance
{
    using DatabaseMaintenance.Private.MaintenanceScripts;

    public class MaintenanceProgress
    {
        public MaintenanceProgress(MaintenanceProgressStep maintenanceProgressStep, params object[] output)
        {
            this.MaintenanceProgressStep = maintenanceProgressStep;
            this.Output = output;
        }

        public object[] Output { get; }

        public MaintenanceProgressStep MaintenanceProgressStep { get; }
    }
}
