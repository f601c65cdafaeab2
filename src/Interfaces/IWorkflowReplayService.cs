using Orion.Common.Workflows.Responses;
using Orion.Common.Workflows.Requests;
using Orion.Common.Interfaces;
using OElite;

namespace Orion.Services.Interfaces;

/// <summary>
/// Service for workflow observability, history inspection, and replay capabilities
/// </summary>
public interface IWorkflowReplayService : IOEliteService
{
    /// <summary>
    /// Get complete step-by-step execution history for a workflow.
    /// </summary>
    /// <param name="workflowId">ID of the workflow</param>
    /// <param name="tenantContext">Tenant context for isolation</param>
    /// <returns>Chronological execution history</returns>
    Task<WorkflowHistoryResponse> GetWorkflowHistoryAsync(
        DbObjectId workflowId,
        ITenantContext tenantContext);
    
    /// <summary>
    /// Get detailed execution trace with performance metrics.
    /// </summary>
    /// <param name="workflowId">ID of the workflow</param>
    /// <param name="tenantContext">Tenant context</param>
    /// <returns>Detailed execution trace</returns>
    Task<WorkflowExecutionTraceResponse> GetExecutionTraceAsync(
        DbObjectId workflowId,
        ITenantContext tenantContext);
    
    /// <summary>
    /// Re-execute a workflow with previous parameters.
    /// Creates a new workflow instance with same definition and parameters.
    /// </summary>
    /// <param name="workflowId">ID of the workflow to replay</param>
    /// <param name="request">Replay configuration</param>
    /// <param name="tenantContext">Tenant context</param>
    /// <returns>Replayed workflow result</returns>
    Task<WorkflowReplayResponse> ReplayWorkflowAsync(
        DbObjectId workflowId,
        ReplayWorkflowRequest request,
        ITenantContext tenantContext);
    
    /// <summary>
    /// Rewind workflow to earlier execution point with optional modifications.
    /// </summary>
    /// <param name="workflowId">ID of the workflow to rewind</param>
    /// <param name="request">Rewind configuration</param>
    /// <param name="tenantContext">Tenant context</param>
    /// <returns>Rewound workflow result</returns>
    Task<WorkflowReplayResponse> RewindWorkflowAsync(
        DbObjectId workflowId,
        RewindWorkflowRequest request,
        ITenantContext tenantContext);
    
    /// <summary>
    /// Get workflow state snapshot (current or at specific execution point).
    /// </summary>
    /// <param name="workflowId">ID of the workflow</param>
    /// <param name="request">Snapshot configuration</param>
    /// <param name="tenantContext">Tenant context</param>
    /// <returns>Workflow state snapshot</returns>
    Task<WorkflowStateSnapshotResponse> GetStateSnapshotAsync(
        DbObjectId workflowId,
        WorkflowStateSnapshotRequest request,
        ITenantContext tenantContext);
    
    /// <summary>
    /// Get chronological timeline view of workflow execution.
    /// </summary>
    /// <param name="workflowId">ID of the workflow</param>
    /// <param name="tenantContext">Tenant context</param>
    /// <returns>Execution timeline</returns>
    Task<WorkflowTimelineResponse> GetExecutionTimelineAsync(
        DbObjectId workflowId,
        ITenantContext tenantContext);
    
    /// <summary>
    /// Validate workflow definition and current state for issues.
    /// </summary>
    /// <param name="workflowId">ID of the workflow</param>
    /// <param name="tenantContext">Tenant context</param>
    /// <returns>Validation results</returns>
    Task<ExtendedWorkflowValidationResponse> ValidateWorkflowAsync(
        DbObjectId workflowId,
        ITenantContext tenantContext);
    
    /// <summary>
    /// Get debug information for troubleshooting.
    /// </summary>
    /// <param name="workflowId">ID of the workflow</param>
    /// <param name="tenantContext">Tenant context</param>
    /// <returns>Debug information</returns>
    Task<WorkflowDebugInfoResponse> GetDebugInfoAsync(
        DbObjectId workflowId,
        ITenantContext tenantContext);
}
