using Orion.Common.Workflows;
using Orion.Common.Workflows.Enums;
using OElite;

namespace Orion.Services.Interfaces;

/// <summary>
/// Orchestrator service for managing durable workflows with stateful execution,
/// compensation logic, and signal-based communication
/// </summary>
public interface IWorkflowOrchestrator : IOEliteService
{
    /// <summary>
    /// Create a new workflow instance
    /// </summary>
    Task<OrionWorkflow> CreateWorkflowAsync(
        string workflowType,
        object? input = null);

    /// <summary>
    /// Update workflow state and recalculate progress
    /// </summary>
    Task<bool> UpdateWorkflowAsync(OrionWorkflow workflow);

    /// <summary>
    /// Start a workflow execution
    /// </summary>
    Task<bool> StartWorkflowAsync(DbObjectId workflowId);

    /// <summary>
    /// Complete a workflow successfully
    /// </summary>
    Task<bool> CompleteWorkflowAsync(
        DbObjectId workflowId,
        object? output = null);

    /// <summary>
    /// Fail a workflow with error message
    /// </summary>
    Task<bool> FailWorkflowAsync(
        DbObjectId workflowId,
        string errorMessage);

    /// <summary>
    /// Apply state transition safely
    /// </summary>
    Task<bool> UpdateWorkflowStateAsync(
        DbObjectId workflowId,
        string newState);

    /// <summary>
    /// Pause workflow execution
    /// </summary>
    Task<bool> PauseWorkflowAsync(DbObjectId workflowId);

    /// <summary>
    /// Resume paused workflow
    /// </summary>
    Task<bool> ResumeWorkflowAsync(DbObjectId workflowId);

    /// <summary>
    /// Cancel workflow and propagate to child workflows
    /// </summary>
    Task<bool> CancelWorkflowAsync(DbObjectId workflowId);

    /// <summary>
    /// Get workflow by ID
    /// </summary>
    Task<OrionWorkflow?> GetWorkflowAsync(DbObjectId workflowId);

    /// <summary>
    /// Get workflows with pagination
    /// </summary>
    Task<OrionWorkflowCollection> GetWorkflowsAsync(
        int pageNumber = 1,
        int pageSize = 50);

    /// <summary>
    /// Get active workflows (Running or Waiting status)
    /// </summary>
    Task<OrionWorkflowCollection> GetActiveWorkflowsAsync(
        int pageNumber = 1,
        int pageSize = 50);

    /// <summary>
    /// Get workflows by status
    /// </summary>
    Task<OrionWorkflowCollection> GetByStatusAsync(
        string status,
        int pageNumber = 1,
        int pageSize = 50);

    /// <summary>
    /// Update workflow progress
    /// </summary>
    Task<bool> UpdateProgressAsync(
        DbObjectId workflowId,
        int progress,
        string? progressMessage = null);

    /// <summary>
    /// Add state transition to history
    /// </summary>
    Task<bool> AddStateTransitionAsync(
        DbObjectId workflowId,
        string fromState,
        string toState,
        string? triggeredBy = null);

    /// <summary>
    /// Spawn child workflow
    /// </summary>
    Task<OrionWorkflow?> SpawnChildWorkflowAsync(
        DbObjectId parentWorkflowId,
        string childWorkflowType,
        object? input = null);

    /// <summary>
    /// Send signal to workflow
    /// </summary>
    Task<bool> SendSignalAsync(
        DbObjectId workflowId,
        string signalName,
        object? signalData = null);

    /// <summary>
    /// Query workflow state
    /// </summary>
    Task<object?> QueryWorkflowAsync(
        DbObjectId workflowId,
        string queryName,
        object? queryParams = null);

    /// <summary>
    /// Get pending signals for workflow
    /// </summary>
    Task<List<WorkflowSignal>> GetPendingSignalsAsync(DbObjectId workflowId);

    /// <summary>
    /// Get jobs associated with workflow
    /// </summary>
    Task<List<DbObjectId>> GetAssociatedJobIdsAsync(DbObjectId workflowId);

    /// <summary>
    /// Link a job to workflow
    /// </summary>
    Task<bool> AddJobToWorkflowAsync(
        DbObjectId workflowId,
        DbObjectId jobId);

    /// <summary>
    /// Unlink a job from workflow
    /// </summary>
    Task<bool> RemoveJobFromWorkflowAsync(
        DbObjectId workflowId,
        DbObjectId jobId);

    /// <summary>
    /// Cleanup completed workflows older than specified date
    /// </summary>
    Task<long> CleanupOldWorkflowsAsync(DateTime olderThanUtc,
        List<WorkflowStatus>? statusesToClean = null);
}
