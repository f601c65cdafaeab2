/*
 * Finds the current tenant's workflow definitions by their WorkflowDefinitionId or by a filtered,
 * paged query, and counts how often a definition is used.
 */
using OElite;
using Orion.Common.Interfaces;
using Orion.Common.Workflows;
using Orion.Data.Interfaces;

namespace Orion.Data.Repositories;

public class WorkflowDefinitionRepository : Repository<WorkflowDefinition>, IWorkflowDefinitionRepository
{
    public WorkflowDefinitionRepository(OrionDbCentre dbCentre) : base(dbCentre.WorkflowDefinitions)
    {
    }

    public async Task<WorkflowDefinition?> GetByWorkflowDefinitionIdAsync(string workflowDefinitionId, ITenantContext tenantContext)
    {
        var tenantId = tenantContext.CurrentTenantId?.ToString();
        // Matches on WorkflowDefinitionId, not the document Id; another tenant's definition is not
        // found.
        var found = await Collection.FindAsync(d => d.WorkflowDefinitionId == workflowDefinitionId && IsOwnedBy(d, tenantId));
        return found.FirstOrDefault();
    }

    public async Task<WorkflowDefinitionCollection> QueryAsync(string? workflowType, string? category, string? searchTerm,
        string? tag, bool? isActive, string? workflowNamespace, ITenantContext tenantContext, int pageNumber, int pageSize)
    {
        var tenantId = tenantContext.CurrentTenantId?.ToString();
        // Each null filter is skipped. A tag must equal one of the definition's Tags exactly,
        // while searchTerm is a case-insensitive substring of the name or the description; a null
        // description never matches it.
        var matching = await Collection.FindAsync(d => IsOwnedBy(d, tenantId)
            && (workflowType == null || d.WorkflowType == workflowType)
            && (category == null || d.Category == category)
            && (tag == null || d.Tags.Contains(tag))
            && (isActive == null || d.IsActive == isActive)
            && (workflowNamespace == null || d.Namespace == workflowNamespace)
            && (string.IsNullOrEmpty(searchTerm)
                || d.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)
                || d.Description?.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) == true));

        // Sorted oldest first by CreatedOnUtc before the page is cut.
        var (page, total) = Page(matching.OrderBy(d => d.CreatedOnUtc), pageNumber, pageSize);
        var definitions = new WorkflowDefinitionCollection { TotalRecordsCount = total };
        definitions.AddRange(page);
        return definitions;
    }

    public async Task<bool> IncrementUsageCountAsync(DbObjectId id)
    {
        var definition = await GetByIdAsync(id);
        if (definition == null)
            return false;

        definition.UsageCount++;
        // Replaces the document directly instead of going through UpdateAsync, so UpdatedOnUtc is
        // left as it was, and a definition deleted since the read gives false rather than an
        // exception.
        return await Collection.ReplaceAsync(definition);
    }
}
