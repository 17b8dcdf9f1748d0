/*
 * Declares two maintenance steps: GetMaintenanceInfosAsync turns parameters into a read-only list
 * of MaintenanceInfo, and PerformMaintenanceAsync takes one such entry and reports progress
 * through the partial result.
 */
#region Imports

using System.Collections.Generic;
using System.Threading.Tasks;
using Axis.Core.Threading;

#endregion

namespace DatabaseMaintenance
{
    public interface IMaintenance
    {
        Task<IReadOnlyList<MaintenanceInfo>> GetMaintenanceInfosAsync(MaintenanceParameters parameters);
        Task<MaintenanceResult> PerformMaintenanceAsync(MaintenanceInfo maintenanceInfo, IPartialResult<MaintenanceProgress> partialResult);
    }
}
