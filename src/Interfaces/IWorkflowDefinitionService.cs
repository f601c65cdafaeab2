/*
 * Declares tenant-scoped management of workflow definitions: create, update, delete, fetch, list,
 * validate and duplicate them, and instantiate an OrionWorkflow from one. Every member takes an
 * ITenantContext, and the create, instantiate and duplicate calls also take an IUserContext.
 */
using Orion.Common.Workflows;
using Orion.Common.WorkflowDefinitions.Requests;
using Orion.Common.WorkflowDefinitions.Responses;
using Orion.Common.Interfaces;
using OElite;

namespace Orion.Services.Interfaces;

public interface IWorkflowDefinitionService : IOEliteService
{
    Task<WorkflowDefinitionResponse> CreateDefinitionAsync(
        CreateWorkflowDefinitionRequest request,
        ITenantContext tenantContext,
        IUserContext userContext);
    
    Task<WorkflowDefinitionResponse> UpdateDefinitionAsync(
        DbObjectId id,
        UpdateWorkflowDefinitionRequest request,
        ITenantContext tenantContext);
    
    Task<bool> DeleteDefinitionAsync(
        DbObjectId id,
        ITenantContext tenantContext);
    
    /// <summary>
    /// Looks a definition up by DbObjectId, while GetDefinitionByIdAsync below takes a string
    /// identifier instead.
    /// </summary>
    Task<WorkflowDefinitionResponse> GetDefinitionAsync(
        DbObjectId id,
        ITenantContext tenantContext);
    
    Task<WorkflowDefinitionResponse> GetDefinitionByIdAsync(
        string definitionId,
        ITenantContext tenantContext);
    
    Task<WorkflowDefinitionListResponse> ListDefinitionsAsync(
        WorkflowDefinitionQuery query,
        ITenantContext tenantContext);
    
    Task<OrionWorkflow> InstantiateWorkflowAsync(
        DbObjectId definitionId,
        InstantiateWorkflowRequest request,
        ITenantContext tenantContext,
        IUserContext userContext);
    
    /// <summary>
    /// Validates a stored definition identified by its id, not a request object.
    /// </summary>
    Task<ValidationResult> ValidateDefinitionAsync(
        DbObjectId id,
        ITenantContext tenantContext);
    
    /// <summary>
    /// newVersion supplies the version string for the copy.
    /// </summary>
    Task<WorkflowDefinitionResponse> DuplicateDefinitionAsync(
        DbObjectId id,
        string newVersion,
        ITenantContext tenantContext,
        IUserContext userContext);
}
