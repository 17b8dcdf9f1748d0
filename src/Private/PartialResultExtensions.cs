/*
 * Adds a shorthand that wraps a progress step and its optional output values into a
 * MaintenanceProgress and reports it.
 */
using Axis.Core.Threading;

namespace DatabaseMaintenance.Private
{
    internal static class PartialResultExtensions
    {
        public static void Report(this IPartialResult<MaintenanceProgress> progress, MaintenanceProgressStep progressStep, params object[] output)
        {
            progress.Report(new MaintenanceProgress(progressStep, output));
        }
    }
}
