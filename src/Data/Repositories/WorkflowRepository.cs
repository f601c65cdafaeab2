/*
 * Pages a tenant's workflows by status and deletes finished workflows older than a cutoff.
 */
using Orion.Common.Workflows;
using Orion.Common.Workflows.Enums;
using Orion.Data.Interfaces;

namespace Orion.Data.Repositories;

public class WorkflowRepository : Repository<OrionWorkflow>, IWorkflowRepository
{
    public WorkflowRepository(OrionDbCentre dbCentre) : base(dbCentre.Workflows)
    {
    }

    public async Task<OrionWorkflowCollection> QueryAsync(string? tenantId, IReadOnlyCollection<WorkflowStatus>? statuses,
        int pageNumber, int pageSize)
    {
        // A null or empty status list means any status.
        var matching = await Collection.FindAsync(w => IsOwnedBy(w, tenantId)
            && (statuses == null || statuses.Count == 0 || statuses.Contains(w.Status)));

        var (page, total) = Page(matching.OrderByDescending(w => w.CreatedOnUtc), pageNumber, pageSize);
        var workflows = new OrionWorkflowCollection { TotalRecordsCount = total };
        workflows.AddRange(page);
        return workflows;
    }

    /// <summary>
    /// Age comes from CompletedOnUtc, falling back to UpdatedOnUtc. An empty status list deletes
    /// nothing, and a null tenantId reaches only workflows with no owner tenant.
    /// </summary>
    public Task<long> DeleteFinishedAsync(DateTime olderThanUtc, IReadOnlyCollection<WorkflowStatus> statuses, string? tenantId) =>
        Collection.DeleteManyAsync(w => IsOwnedBy(w, tenantId)
            && statuses.Contains(w.Status)
            && (w.CompletedOnUtc ?? w.UpdatedOnUtc) < olderThanUtc);
}
