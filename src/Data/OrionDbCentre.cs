/*
 * Exposes one DocumentCollection per stored type, each made by Create so that it is keyed by the
 * entity's Id. Repositories take the collection they need from this object in their constructors.
 * AuditLogs and ArchivedAuditLogs are two separate collections of the same type, and
 * AuditLogRepository moves entries from the first to the second.
 */
using OElite.Restme.MongoDb;
using Orion.Common;
using Orion.Common.ApiClients;
using Orion.Common.Audit;
using Orion.Common.Billing;
using Orion.Common.Jobs;
using Orion.Common.Monitoring;
using Orion.Common.Users;
using Orion.Common.Workflows;

namespace Orion.Data;

/// <summary>
/// The document store: one collection per stored type.
/// </summary>
public class OrionDbCentre
{
    public DocumentCollection<OrionApiClient> ApiClients { get; } = Create<OrionApiClient>();
    public DocumentCollection<OrionAuditLog> AuditLogs { get; } = Create<OrionAuditLog>();
    public DocumentCollection<OrionAuditLog> ArchivedAuditLogs { get; } = Create<OrionAuditLog>();
    public DocumentCollection<Invoice> Invoices { get; } = Create<Invoice>();
    public DocumentCollection<Subscription> Subscriptions { get; } = Create<Subscription>();
    public DocumentCollection<OrionJob> Jobs { get; } = Create<OrionJob>();
    public DocumentCollection<UptimeMonitor> Monitors { get; } = Create<UptimeMonitor>();
    public DocumentCollection<UptimeCheckResult> UptimeCheckResults { get; } = Create<UptimeCheckResult>();
    public DocumentCollection<OrionUser> Users { get; } = Create<OrionUser>();
    public DocumentCollection<WorkflowDefinition> WorkflowDefinitions { get; } = Create<WorkflowDefinition>();
    public DocumentCollection<OrionWorkflow> Workflows { get; } = Create<OrionWorkflow>();

    /// <summary>
    /// Every collection uses the entity's Id as its key, which is why Repository.AddAsync gives an
    /// entity an id before inserting it.
    /// </summary>
    private static DocumentCollection<T> Create<T>() where T : OrionEntity => new(entity => entity.Id);
}
