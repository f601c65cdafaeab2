using Orion.Common.Monitoring;
using Orion.Common.Monitoring.Enums;
using OElite;

namespace Orion.Services.Monitoring;

/// <summary>
/// Service for detecting incidents from monitor check results
/// </summary>
public interface IIncidentDetectionService
{
    /// <summary>
    /// Process a monitor check result and create an incident if needed
    /// </summary>
    Task<Incident> ProcessMonitorCheckResultAsync(UptimeCheckResult checkResult);

    /// <summary>
    /// Detect a monitor status change
    /// </summary>
    Task<Incident> DetectStatusChangeAsync(
        DbObjectId monitorId,
        MonitorStatus previousStatus,
        MonitorStatus newStatus);

    /// <summary>
    /// Check whether an incident should be created for a monitor
    /// </summary>
    Task<bool> ShouldCreateIncidentAsync(DbObjectId monitorId);
}
