using Orion.Common.Workflows;
using Orion.Common.Processes;
using Orion.Common.Processes.Enums;
using Orion.Common.Workflows.WorkflowExecution;

namespace Orion.Services.Interfaces;

/// <summary>
/// Advanced workflow orchestration manager supporting complex workflow patterns:
/// - Conditional branching
/// - Parallel execution
/// - Loop control
/// - Human tasks
/// - Compensation/rollback
/// - Timeout handling
/// </summary>
public interface IWorkflowOrchestrationManager
{
    /// <summary>
    /// Execute a workflow based on its defined steps
    /// </summary>
    Task<OrionProcess> ExecuteWorkflowAsync(
        WorkflowExecutionDefinition definition,
        Dictionary<string, object>? input = null);

    /// <summary>
    /// Execute a workflow step with its specific handler
    /// </summary>
    Task<StepExecutionResult> ExecuteStepAsync(
        OrionProcess process,
        WorkflowStep step);

    /// <summary>
    /// Execute parallel branches
    /// </summary>
    Task<ParallelBranchResult> ExecuteParallelBranchesAsync(
        OrionProcess process,
        ParallelBranchStep step);

    /// <summary>
    /// Execute conditional branching
    /// </summary>
    Task<ConditionalBranchResult> ExecuteConditionalBranchAsync(
        OrionProcess process,
        ConditionalBranchStep step);

    /// <summary>
    /// Execute loop step
    /// </summary>
    Task<LoopExecutionResult> ExecuteLoopAsync(
        OrionProcess process,
        LoopStep step);

    /// <summary>
    /// Execute human task steps
    /// </summary>
    Task<HumanTaskResult> ExecuteHumanTaskAsync(
        OrionProcess process,
        TaskStep step);

    /// <summary>
    /// Approve a human task
    /// </summary>
    Task<bool> ApproveHumanTaskAsync(
        string processId,
        string taskId,
        string approverId,
        Dictionary<string, object>? formData = null);

    /// <summary>
    /// Reject a human task
    /// </summary>
    Task<bool> RejectHumanTaskAsync(
        string processId,
        string taskId,
        string rejectorId,
        string? reason = null);

    /// <summary>
    /// Execute compensation/rollback
    /// </summary>
    Task<CompensationResult> ExecuteCompensationAsync(
        OrionProcess process);

    /// <summary>
    /// Handle timeout for a step
    /// </summary>
    Task<TimeoutResult> CheckTimeoutsAsync(
        OrionProcess process);

    /// <summary>
    /// Get current execution state
    /// </summary>
    Task<WorkflowExecutionState> GetExecutionStateAsync(string processId);

    /// <summary>
    /// Resume a paused execution
    /// </summary>
    Task<bool> ResumeWorkflowAsync(string processId);

    /// <summary>
    /// Pause a running execution
    /// </summary>
    Task<bool> PauseWorkflowAsync(string processId);

    /// <summary>
    /// Cancel a running execution
    /// </summary>
    Task<bool> CancelWorkflowAsync(string processId);
}
