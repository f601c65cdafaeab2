/*
 * Reads one tenant's audit logs by resource, by user or as a filtered page, newest first, and
 * moves old logs into the archive collection. Every query goes through IsOwnedBy, so a null
 * tenantId matches only logs with no owner tenant, not the logs of all tenants.
 */
using Orion.Common.Audit;
using Orion.Data.Interfaces;

namespace Orion.Data.Repositories;

public class AuditLogRepository : Repository<OrionAuditLog>, IAuditLogRepository
{
    /// <summary>
    /// Kept only to reach ArchivedAuditLogs, which the base class does not know about.
    /// </summary>
    private readonly OrionDbCentre _dbCentre;

    public AuditLogRepository(OrionDbCentre dbCentre) : base(dbCentre.AuditLogs)
    {
        _dbCentre = dbCentre;
    }

    public Task<OrionAuditLogCollection> GetByEntityAsync(string entityType, string entityId, int maxResults, string? tenantId) =>
        FindNewestAsync(l => IsOwnedBy(l, tenantId) && l.ResourceType == entityType && l.ResourceId == entityId, maxResults);

    public Task<OrionAuditLogCollection> GetByUserAsync(string userId, int maxResults, string? tenantId) =>
        FindNewestAsync(l => IsOwnedBy(l, tenantId) && l.UserId == userId, maxResults);

    public async Task<(OrionAuditLogCollection, long)> GetPagedAsync(string? tenantId, string? userId, string? eventType,
        DateTime? startUtc, DateTime? endUtc, bool? isSecurityEvent, int pageNumber, int pageSize)
    {
        var matching = await Collection.FindAsync(l => IsOwnedBy(l, tenantId)
            && (userId == null || l.UserId == userId)
            && (eventType == null || l.EventType == eventType)
            && (startUtc == null || l.Timestamp >= startUtc)
            && (endUtc == null || l.Timestamp <= endUtc)
            && (isSecurityEvent == null || l.IsSecurityEvent == isSecurityEvent));

        // Sorted newest first before paging; page 2 with size 20 is entries 21 to 40 of that
        // order.
        var (page, total) = Page(matching.OrderByDescending(l => l.Timestamp), pageNumber, pageSize);
        var logs = new OrionAuditLogCollection { TotalRecordsCount = total };
        logs.AddRange(page);
        return (logs, total);
    }

    public async Task<long> ArchiveOldLogsAsync(DateTime olderThanUtc, string? tenantId)
    {
        var old = await Collection.FindAsync(l => IsOwnedBy(l, tenantId) && l.Timestamp < olderThanUtc);
        long archived = 0;
        foreach (var log in old)
        {
            // The archive copy is written before the delete, so a failure between the two leaves a
            // log in both collections rather than in neither.
            await _dbCentre.ArchivedAuditLogs.ReplaceAsync(log, true);
            // Only logs that were actually deleted are counted.
            if (await Collection.DeleteAsync(log.Id))
                archived++;
        }

        return archived;
    }

    private async Task<OrionAuditLogCollection> FindNewestAsync(Func<OrionAuditLog, bool> filter, int maxResults)
    {
        var found = await Collection.FindAsync(filter);
        // TotalRecordsCount is the full match count, not the number kept: 120 matches with
        // maxResults 50 give 50 entries and a total of 120.
        var logs = new OrionAuditLogCollection { TotalRecordsCount = found.Count };
        logs.AddRange(found.OrderByDescending(l => l.Timestamp).Take(maxResults));
        return logs;
    }
}
