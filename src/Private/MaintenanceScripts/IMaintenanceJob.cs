/*
 * Describes a job that applies to a version range From to To and runs against a connection string.
 * Version005To005 sets both bounds to 5, so a range can cover a single version.
 */
#region Imports

using System.Threading.Tasks;
using Axis.Core.Threading;

#endregion

namespace DatabaseMaintenance.Private.MaintenanceScripts
{
    public interface IMaintenanceJob
    {
        string JobName { get; }
        int From { get; }
        int To { get; }

        Task ExecuteAsync(string connectionString, IPartialResult<MaintenanceProgress> partialResult);
    }
}
