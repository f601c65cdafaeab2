/*
 * Lists the current tenant's active uptime monitors, oldest first, capped at limit.
 */
using Orion.Common.Interfaces;
using Orion.Common.Monitoring;
using Orion.Data.Interfaces;

namespace Orion.Data.Repositories;

public class MonitorRepository : Repository<UptimeMonitor>, IMonitorRepository
{
    public MonitorRepository(OrionDbCentre dbCentre) : base(dbCentre.Monitors)
    {
    }

    public async Task<List<UptimeMonitor>> GetActiveMonitorsAsync(ITenantContext tenantContext, int limit)
    {
        ArgumentNullException.ThrowIfNull(tenantContext);
        // With no current tenant, only monitors without an owner tenant match; a limit of zero or
        // less gives an empty list.
        var tenantId = tenantContext.CurrentTenantId?.ToString();
        var found = await Collection.FindAsync(m => m.IsActive && IsOwnedBy(m, tenantId));
        return found.OrderBy(m => m.CreatedOnUtc).Take(limit).ToList();
    }
}
