/*
 * Audit contract that combines typed audit and security event logging with plain create, update
 * and delete over stored log records. Entity and user lookups return at most 1000 records unless
 * told otherwise. The paged query takes optional tenant, user, type, time-range and security
 * filters, and returns one page plus the total count. Old logs are archived by a cutoff date with
 * a count returned, and the retention window in days is read and set synchronously.
 */
using Orion.Common.Audit;
using Orion.Services.Models;
using System;
using System.Threading;
using System.Threading.Tasks;
using OElite;

namespace Orion.Services.Interfaces;

public interface IAuditService
{
    /// <summary>
    /// Log an audit event with outcome tracking
    /// </summary>
    Task LogAuditEventAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Log a security event (authentication, authorization, etc.)
    /// </summary>
    Task LogSecurityEventAsync(SecurityEvent securityEvent, CancellationToken cancellationToken = default);
    
    Task<OrionAuditLog> CreateAsync(OrionAuditLog auditLog);
    Task<OrionAuditLog> UpdateAsync(OrionAuditLog auditLog);
    Task<bool> DeleteAsync(DbObjectId id);
    Task<OrionAuditLogCollection> GetByEntityAsync(string entityType, string entityId, int maxResults = 1000);
    Task<OrionAuditLogCollection> GetByUserAsync(string userId, int maxResults = 1000);
    Task<(OrionAuditLogCollection Logs, long TotalCount)> GetPagedAsync(
        string? tenantId = null,
        string? userId = null,
        string? eventType = null,
        DateTime? startUtc = null,
        DateTime? endUtc = null,
        bool? isSecurityEvent = null,
        int pageNumber = 1,
        int pageSize = 50);
    Task<long> ArchiveOldLogsAsync(DateTime olderThanUtc);
    
    // Retention policy methods
    int GetRetentionDays();
    void SetRetentionDays(int retentionDays);
}
