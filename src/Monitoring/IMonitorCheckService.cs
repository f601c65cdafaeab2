using Orion.Common.Monitoring;
using Orion.Common.Interfaces;
using OElite;

namespace Orion.Services.Monitoring;

/// <summary>
/// Service for running uptime monitor checks
/// </summary>
public interface IMonitorCheckService
{
    /// <summary>
    /// Check a single monitor
    /// </summary>
    Task<UptimeCheckResult> CheckMonitorAsync(DbObjectId monitorId);

    /// <summary>
    /// Check all active monitors of a tenant
    /// </summary>
    Task<UptimeCheckResultCollection> CheckAllActiveMonitorsAsync(ITenantContext tenantContext);

    /// <summary>
    /// Check monitors of a tenant that are due for a check
    /// </summary>
    Task<UptimeCheckResultCollection> CheckDueMonitorsAsync(ITenantContext tenantContext);
}
