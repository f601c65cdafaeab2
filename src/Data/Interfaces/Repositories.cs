/*
 * Data-access contracts for each stored entity, implemented by the repositories that AddOrionData
 * registers. The tenant is given as a string, through an ITenantContext, or not at all in the
 * lookups by DbObjectId. Query results come back as collection types that carry TotalRecordsCount,
 * while GetPagedAsync returns a long count beside its collection.
 */
using OElite;
using Orion.Common.ApiClients;
using Orion.Common.ApiClients.Requests;
using Orion.Common.Audit;
using Orion.Common.Billing;
using Orion.Common.Interfaces;
using Orion.Common.Jobs;
using Orion.Common.Monitoring;
using Orion.Common.Users;
using Orion.Common.Workflows;
using Orion.Common.Workflows.Enums;

namespace Orion.Data.Interfaces;

public interface IApiClientRepository
{
    Task<OrionApiClient?> GetApiClientAsync(ApiClientQuery query);
    /// <summary>
    /// The time is passed in rather than read inside, so the caller decides what counts as the
    /// moment of use.
    /// </summary>
    Task<bool> UpdateLastUsedAsync(DbObjectId id, DateTime lastUsedUtc);
}

public interface IAuditLogRepository
{
    Task<OrionAuditLog> AddAsync(OrionAuditLog auditLog);
    Task<OrionAuditLog?> GetByIdAsync(DbObjectId id);
    Task<OrionAuditLog> UpdateAsync(OrionAuditLog auditLog);
    Task<bool> DeleteAsync(DbObjectId id);
    Task<OrionAuditLogCollection> GetByEntityAsync(string entityType, string entityId, int maxResults, string? tenantId);
    Task<OrionAuditLogCollection> GetByUserAsync(string userId, int maxResults, string? tenantId);

    /// <summary>
    /// Every filter is nullable, and the long in the tuple comes back beside the page of logs.
    /// </summary>
    Task<(OrionAuditLogCollection, long)> GetPagedAsync(string? tenantId, string? userId, string? eventType,
        DateTime? startUtc, DateTime? endUtc, bool? isSecurityEvent, int pageNumber, int pageSize);

    /// <summary>Moves the tenant's logs older than the cutoff out of the live collection; returns how many.</summary>
    Task<long> ArchiveOldLogsAsync(DateTime olderThanUtc, string? tenantId);
}

public interface IInvoiceRepository
{
    Task<Invoice> CreateAsync(Invoice invoice);
    Task<Invoice> UpdateAsync(Invoice invoice);
    Task<Invoice?> GetByIdAsync(DbObjectId id);
    /// <summary>
    /// Takes the tenant as a string, while an Invoice points to its subscription by DbObjectId.
    /// </summary>
    Task<InvoiceCollection> GetByTenantAsync(string tenantId);
}

public interface ISubscriptionRepository
{
    /// <summary>
    /// SubscriptionService returns what AddAsync and UpdateAsync give back, so the repository
    /// decides the object that callers receive.
    /// </summary>
    Task<Subscription> AddAsync(Subscription subscription);
    Task<Subscription> UpdateAsync(Subscription subscription);

    /// <summary>The tenant's active subscription.</summary>
    Task<Subscription?> GetByTenantIdAsync(string tenantId);
}

public interface IJobRepository
{
    Task<OrionJob?> GetByIdAsync(DbObjectId id);
    Task<OrionJob> AddAsync(OrionJob job);
    Task<OrionJob> UpdateJobAsync(OrionJob job);
    /// <summary>
    /// Filters and paging come from JobQuery, whose defaults are page 1 of 50 jobs.
    /// </summary>
    Task<OrionJobCollection> QueryJobsAsync(JobQuery query);
}

public interface IMonitorRepository
{
    Task<UptimeMonitor?> GetByIdAsync(DbObjectId id);
    Task<UptimeMonitor> UpdateAsync(UptimeMonitor monitor);
    /// <summary>
    /// Takes the tenant from an ITenantContext, whose CurrentTenantId may be null.
    /// </summary>
    Task<List<UptimeMonitor>> GetActiveMonitorsAsync(ITenantContext tenantContext, int limit);
}

public interface IUserRepository
{
    /// <summary>
    /// The user id is a string here, while the other GetByIdAsync methods take a DbObjectId.
    /// </summary>
    Task<OrionUser?> GetByIdAsync(string userId, ITenantContext tenantContext);
    Task<OrionUser> UpdateAsync(OrionUser user);
}

public interface IWorkflowDefinitionRepository
{
    Task<WorkflowDefinition> AddAsync(WorkflowDefinition definition);
    Task<WorkflowDefinition?> GetByIdAsync(DbObjectId id);
    Task<WorkflowDefinition> UpdateAsync(WorkflowDefinition definition);
    Task<WorkflowDefinition?> GetByWorkflowDefinitionIdAsync(string workflowDefinitionId, ITenantContext tenantContext);

    /// <summary>
    /// Each nullable filter matches a field of WorkflowDefinitionQuery, and the tenant comes from
    /// the context instead of an argument.
    /// </summary>
    Task<WorkflowDefinitionCollection> QueryAsync(string? workflowType, string? category, string? searchTerm, string? tag,
        bool? isActive, string? workflowNamespace, ITenantContext tenantContext, int pageNumber, int pageSize);

    /// <summary>
    /// Returns a bool rather than the definition, so the new UsageCount has to be read back with
    /// GetByIdAsync.
    /// </summary>
    Task<bool> IncrementUsageCountAsync(DbObjectId id);
}

public interface IWorkflowRepository
{
    Task<OrionWorkflow> AddAsync(OrionWorkflow workflow);
    Task<OrionWorkflow?> GetByIdAsync(DbObjectId id);
    Task<OrionWorkflow> UpdateAsync(OrionWorkflow workflow);

    /// <summary>One page of the tenant's workflows, of the given statuses when any are given.</summary>
    Task<OrionWorkflowCollection> QueryAsync(string? tenantId, IReadOnlyCollection<WorkflowStatus>? statuses, int pageNumber, int pageSize);

    /// <summary>Deletes the tenant's workflows of the given statuses that finished before the cutoff; returns how many.</summary>
    Task<long> DeleteFinishedAsync(DateTime olderThanUtc, IReadOnlyCollection<WorkflowStatus> statuses, string? tenantId);
}
