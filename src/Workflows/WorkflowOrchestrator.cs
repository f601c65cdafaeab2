/*
 * Keeps durable workflow records in the workflow repository and moves them through their
 * lifecycle. Operations on one workflow load it through GetOwnedAsync, which hides records the
 * current tenant cannot reach. Most state-changing operations use GetUnfinishedAsync, which also
 * hides Completed, Failed and Cancelled records; the record is changed in memory and written back
 * whole with UpdateAsync. A workflow is created Pending, and StartWorkflowAsync makes it Running.
 * Pause and resume move it between Running or Waiting and Paused, and Complete, Fail or Cancel end
 * it from any unfinished status. A missing record or a wrong status gives false, null or an empty
 * result rather than an exception.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OElite;
using Orion.Common.Interfaces;
using Orion.Common.Workflows;
using Orion.Common.Workflows.Enums;
using Orion.Data.Interfaces;
using Orion.Services.Interfaces;
using Orion.Services.Telemetry;

namespace Orion.Services.Workflows;

/// <summary>
/// Durable workflows over the workflow repository. Workflows are owned by the caller's contexts, keep
/// input, output and signal data as JSON text, and once Completed, Failed or Cancelled accept no
/// further state change, pause or signal.
/// </summary>
public class WorkflowOrchestrator : IWorkflowOrchestrator, IScopedService
{
    /// <summary>
    /// Statuses a workflow may be paused from; also the filter of GetActiveWorkflowsAsync.
    /// </summary>
    private static readonly WorkflowStatus[] ActiveStatuses = { WorkflowStatus.Running, WorkflowStatus.Waiting };

    /// <summary>
    /// Statuses after which GetUnfinishedAsync hides a workflow, and the default set
    /// CleanupOldWorkflowsAsync deletes.
    /// </summary>
    private static readonly List<WorkflowStatus> FinishedStatuses =
        new() { WorkflowStatus.Completed, WorkflowStatus.Failed, WorkflowStatus.Cancelled };

    private readonly IWorkflowRepository _workflowRepository;
    /// <summary>
    /// The current tenant scopes every read, query and cleanup; the application and user contexts
    /// are read only when a workflow is created.
    /// </summary>
    private readonly ITenantContext _tenantContext;
    private readonly IApplicationContext _applicationContext;
    private readonly IUserContext _userContext;
    private readonly IWorkflowMetricsService _metrics;
    private readonly ILogger<WorkflowOrchestrator> _logger;

    public WorkflowOrchestrator(
        IWorkflowRepository workflowRepository,
        ITenantContext tenantContext,
        IApplicationContext applicationContext,
        IUserContext userContext,
        IWorkflowMetricsService metrics,
        ILogger<WorkflowOrchestrator> logger)
    {
        _workflowRepository = workflowRepository ?? throw new ArgumentNullException(nameof(workflowRepository));
        _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));
        _applicationContext = applicationContext ?? throw new ArgumentNullException(nameof(applicationContext));
        _userContext = userContext ?? throw new ArgumentNullException(nameof(userContext));
        _metrics = metrics ?? throw new ArgumentNullException(nameof(metrics));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// WorkflowId is "wf-" plus the GUID's 32 hex digits without dashes, and Name starts equal to
    /// the type. Owners come from the current tenant, application and user contexts.
    /// </summary>
    public async Task<OrionWorkflow> CreateWorkflowAsync(string workflowType, object? input = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowType);

        var workflow = await _workflowRepository.AddAsync(new OrionWorkflow
        {
            WorkflowId = $"wf-{Guid.NewGuid():N}",
            WorkflowType = workflowType,
            Name = workflowType,
            Input = ToJson(input),
            Status = WorkflowStatus.Pending,
            OwnerTenantId = _tenantContext.CurrentTenantId,
            OwnerApplicationId = _applicationContext.CurrentApplicationId,
            Namespace = _applicationContext.CurrentNamespace,
            OwnerUserId = _userContext.CurrentUserId
        });

        // The log carries the repository Id, not WorkflowId.
        _logger.LogInformation("Created workflow {WorkflowId} of type {WorkflowType}", workflow.Id, workflowType);
        return workflow;
    }

    /// <summary>
    /// Replaces the stored record with the caller's object; unlike the state-changing methods
    /// below, this one also accepts a finished workflow.
    /// </summary>
    public async Task<bool> UpdateWorkflowAsync(OrionWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        var existing = await GetOwnedAsync(workflow.Id);
        if (existing == null)
            return false;

        // The workflow stays with the tenant and application that own it
        (workflow.OwnerTenantId, workflow.OwnerApplicationId) = (existing.OwnerTenantId, existing.OwnerApplicationId);
        // Completed forces 100; otherwise out-of-range values are clamped, e.g. 150 becomes 100
        // and -5 becomes 0.
        workflow.Progress = workflow.Status == WorkflowStatus.Completed ? 100 : Math.Clamp(workflow.Progress, 0, 100);
        await _workflowRepository.UpdateAsync(workflow);
        return true;
    }

    public async Task<bool> StartWorkflowAsync(DbObjectId workflowId)
    {
        var workflow = await GetOwnedAsync(workflowId);
        // Only a Pending workflow starts; a second call finds it Running and returns false.
        if (workflow == null || workflow.Status != WorkflowStatus.Pending)
            return false;

        workflow.Status = WorkflowStatus.Running;
        workflow.StartedOnUtc = DateTime.UtcNow;
        await _workflowRepository.UpdateAsync(workflow);
        // A missing type or tenant is reported as an empty string.
        _metrics.RecordWorkflowStart(workflow.Id.ToString(), workflow.WorkflowType ?? string.Empty, workflow.OwnerTenantId?.ToString() ?? string.Empty);
        return true;
    }

    /// <summary>
    /// Completion runs through FinishAsync, so a workflow that has already ended returns false and
    /// keeps its output.
    /// </summary>
    public Task<bool> CompleteWorkflowAsync(DbObjectId workflowId, object? output = null) =>
        FinishAsync(workflowId, WorkflowStatus.Completed, workflow =>
        {
            workflow.Output = ToJson(output);
            workflow.Progress = 100;
        });

    public Task<bool> FailWorkflowAsync(DbObjectId workflowId, string errorMessage) =>
        FinishAsync(workflowId, WorkflowStatus.Failed, workflow => workflow.ErrorMessage = errorMessage);

    public async Task<bool> UpdateWorkflowStateAsync(DbObjectId workflowId, string newState)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(newState);
        var workflow = await GetUnfinishedAsync(workflowId);
        if (workflow == null)
            return false;

        // The transition is recorded before CurrentState is overwritten, so its FromState is the
        // old state (null on first use) and TriggeredBy is null.
        RecordTransition(workflow, workflow.CurrentState, newState, null);
        workflow.CurrentState = newState;
        await _workflowRepository.UpdateAsync(workflow);
        return true;
    }

    public async Task<bool> PauseWorkflowAsync(DbObjectId workflowId)
    {
        var workflow = await GetOwnedAsync(workflowId);
        // && short-circuits, so nothing is written unless the workflow is Running or Waiting;
        // SetStatusAsync then always returns true.
        return workflow != null && ActiveStatuses.Contains(workflow.Status) && await SetStatusAsync(workflow, WorkflowStatus.Paused);
    }

    public async Task<bool> ResumeWorkflowAsync(DbObjectId workflowId)
    {
        var workflow = await GetOwnedAsync(workflowId);
        // A missing workflow gives a null status, which is not Paused, so the result is false
        // without a write.
        return workflow?.Status == WorkflowStatus.Paused && await SetStatusAsync(workflow, WorkflowStatus.Running);
    }

    public async Task<bool> CancelWorkflowAsync(DbObjectId workflowId)
    {
        var workflow = await GetUnfinishedAsync(workflowId);
        if (workflow == null)
            return false;

        workflow.CompletedOnUtc = DateTime.UtcNow;
        // The parent is saved as Cancelled before its children are visited, so a child list that
        // leads back to it stops there: the recursive call finds it finished.
        await SetStatusAsync(workflow, WorkflowStatus.Cancelled);
        // Each child goes through this same method, so grandchildren follow. Children already
        // finished or outside the tenant are skipped, and the result stays true either way. No
        // completion metric is recorded for a cancel.
        foreach (var childId in workflow.ChildWorkflowIds.ToList())
        {
            await CancelWorkflowAsync(childId);
        }

        _logger.LogInformation("Cancelled workflow {WorkflowId} and its child workflows", workflowId);
        return true;
    }

    public Task<OrionWorkflow?> GetWorkflowAsync(DbObjectId workflowId) => GetOwnedAsync(workflowId);

    /// <summary>
    /// Passes no status filter to the repository.
    /// </summary>
    public Task<OrionWorkflowCollection> GetWorkflowsAsync(int pageNumber = 1, int pageSize = 50) =>
        QueryAsync(null, pageNumber, pageSize);

    public Task<OrionWorkflowCollection> GetActiveWorkflowsAsync(int pageNumber = 1, int pageSize = 50) =>
        QueryAsync(ActiveStatuses, pageNumber, pageSize);

    /// <summary>
    /// Names match case-insensitively, e.g. "running" gives Running, and a numeric string also
    /// parses; any other text gives an empty collection without a repository call.
    /// </summary>
    public Task<OrionWorkflowCollection> GetByStatusAsync(string status, int pageNumber = 1, int pageSize = 50) =>
        Enum.TryParse<WorkflowStatus>(status, true, out var parsed)
            ? QueryAsync(new[] { parsed }, pageNumber, pageSize)
            : Task.FromResult(new OrionWorkflowCollection());

    public async Task<bool> UpdateProgressAsync(DbObjectId workflowId, int progress, string? progressMessage = null)
    {
        var workflow = await GetUnfinishedAsync(workflowId);
        if (workflow == null)
            return false;

        // Clamped like UpdateWorkflowAsync, e.g. 120 is stored as 100; the message is replaced
        // even when null.
        workflow.Progress = Math.Clamp(progress, 0, 100);
        workflow.ProgressMessage = progressMessage;
        await _workflowRepository.UpdateAsync(workflow);
        return true;
    }

    public async Task<bool> AddStateTransitionAsync(DbObjectId workflowId, string fromState, string toState, string? triggeredBy = null)
    {
        var workflow = await GetUnfinishedAsync(workflowId);
        if (workflow == null)
            return false;

        // Only history and metrics change; CurrentState stays as it is, unlike
        // UpdateWorkflowStateAsync.
        RecordTransition(workflow, fromState, toState, triggeredBy);
        await _workflowRepository.UpdateAsync(workflow);
        return true;
    }

    public async Task<OrionWorkflow?> SpawnChildWorkflowAsync(DbObjectId parentWorkflowId, string childWorkflowType, object? input = null)
    {
        var parent = await GetUnfinishedAsync(parentWorkflowId);
        if (parent == null)
            return null;

        // The child's owners come from the current contexts, not from the parent, and it starts
        // Pending.
        var child = await CreateWorkflowAsync(childWorkflowType, input);
        child.ParentWorkflowId = parent.Id;
        // Two writes: first the child gets its parent link, then the parent's ChildWorkflowIds,
        // which CancelWorkflowAsync follows.
        await _workflowRepository.UpdateAsync(child);
        parent.ChildWorkflowIds.Add(child.Id);
        await _workflowRepository.UpdateAsync(parent);
        return child;
    }

    public async Task<bool> SendSignalAsync(DbObjectId workflowId, string signalName, object? signalData = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(signalName);
        var workflow = await GetUnfinishedAsync(workflowId);
        if (workflow == null)
            return false;

        // Signals are appended with the send time and are not de-duplicated; reading them through
        // GetPendingSignalsAsync leaves them in place.
        workflow.PendingSignals.Add(new WorkflowSignal { Name = signalName, Data = ToJson(signalData), SentOnUtc = DateTime.UtcNow });
        await _workflowRepository.UpdateAsync(workflow);
        return true;
    }

    /// <summary>Answers "state", "status" or "progress", else the context value of that name.</summary>
    public async Task<object?> QueryWorkflowAsync(DbObjectId workflowId, string queryName, object? queryParams = null)
    {
        var workflow = await GetOwnedAsync(workflowId);
        if (workflow == null)
            return null;

        // Only the switch match is case-insensitive, so "State" finds CurrentState; the context
        // fallback looks up queryName unchanged.
        return queryName.ToLowerInvariant() switch
        {
            "state" => workflow.CurrentState,
            "status" => workflow.Status.ToString(),
            "progress" => workflow.Progress,
            _ => workflow.Context.TryGetValue(queryName, out var value) ? value : null
        };
    }

    /// <summary>
    /// Returns a copy of the list; a missing or unreachable workflow gives an empty list, and
    /// finished workflows still answer.
    /// </summary>
    public async Task<List<WorkflowSignal>> GetPendingSignalsAsync(DbObjectId workflowId) =>
        (await GetOwnedAsync(workflowId))?.PendingSignals.ToList() ?? new List<WorkflowSignal>();

    public async Task<List<DbObjectId>> GetAssociatedJobIdsAsync(DbObjectId workflowId) =>
        (await GetOwnedAsync(workflowId))?.JobIds.ToList() ?? new List<DbObjectId>();

    public async Task<bool> AddJobToWorkflowAsync(DbObjectId workflowId, DbObjectId jobId)
    {
        var workflow = await GetOwnedAsync(workflowId);
        if (workflow == null)
            return false;

        // A job already listed skips the write yet still returns true.
        if (!workflow.JobIds.Contains(jobId))
        {
            workflow.JobIds.Add(jobId);
            await _workflowRepository.UpdateAsync(workflow);
        }

        return true;
    }

    public async Task<bool> RemoveJobFromWorkflowAsync(DbObjectId workflowId, DbObjectId jobId)
    {
        var workflow = await GetOwnedAsync(workflowId);
        // Returns false both when the workflow is not found and when the job was not listed, and
        // nothing is written then.
        if (workflow == null || !workflow.JobIds.Remove(jobId))
            return false;

        await _workflowRepository.UpdateAsync(workflow);
        return true;
    }

    public async Task<long> CleanupOldWorkflowsAsync(DateTime olderThanUtc, List<WorkflowStatus>? statusesToClean = null)
    {
        // Without a status list the finished statuses are used; the current tenant id is passed as
        // text, or null when there is none.
        var removed = await _workflowRepository.DeleteFinishedAsync(olderThanUtc, statusesToClean ?? FinishedStatuses,
            _tenantContext.CurrentTenantId?.ToString());
        _logger.LogInformation("Cleaned up {Count} workflows finished before {Cutoff}", removed, olderThanUtc);
        return removed;
    }

    /// <summary>
    /// null stays null rather than becoming the JSON text "null".
    /// </summary>
    private static string? ToJson(object? value) => value == null ? null : JsonSerializer.Serialize(value);

    /// <summary>The workflow when the caller's tenant reaches it; another tenant's workflow is not found.</summary>
    private async Task<OrionWorkflow?> GetOwnedAsync(DbObjectId workflowId)
    {
        var workflow = await _workflowRepository.GetByIdAsync(workflowId);
        // A missing record and a false or null reach check both read as not found.
        return workflow?.IsReachableBy(_tenantContext.CurrentTenantId) == true ? workflow : null;
    }

    private async Task<OrionWorkflow?> GetUnfinishedAsync(DbObjectId workflowId)
    {
        var workflow = await GetOwnedAsync(workflowId);
        return workflow == null || FinishedStatuses.Contains(workflow.Status) ? null : workflow;
    }

    /// <summary>
    /// Returns true unconditionally so Pause and Resume can chain it with &amp;&amp;.
    /// </summary>
    private async Task<bool> SetStatusAsync(OrionWorkflow workflow, WorkflowStatus status)
    {
        workflow.Status = status;
        await _workflowRepository.UpdateAsync(workflow);
        return true;
    }

    private void RecordTransition(OrionWorkflow workflow, string? fromState, string toState, string? triggeredBy)
    {
        workflow.StateHistory.Add(new WorkflowStateTransition
        {
            FromState = fromState, ToState = toState, TriggeredBy = triggeredBy, TransitionedOnUtc = DateTime.UtcNow
        });
        // The caller persists the appended history entry; a null fromState reaches the metrics as
        // an empty string.
        _metrics.RecordStateTransition(workflow.Id.ToString(), fromState ?? string.Empty, toState, triggeredBy);
    }

    /// <summary>Ends a workflow that has not ended yet and reports it to the metrics.</summary>
    private async Task<bool> FinishAsync(DbObjectId workflowId, WorkflowStatus status, Action<OrionWorkflow> apply)
    {
        var workflow = await GetUnfinishedAsync(workflowId);
        if (workflow == null)
            return false;

        // CompletedOnUtc is set before apply runs and before the status write, so the saved record
        // and the metric share one time.
        workflow.CompletedOnUtc = DateTime.UtcNow;
        apply(workflow);
        await SetStatusAsync(workflow, status);
        // Duration counts from StartedOnUtc, or from CreatedOnUtc for a workflow never started;
        // e.g. started at 10:00 and finished at 10:05 gives 5 minutes.
        _metrics.RecordWorkflowCompletion(workflow.Id.ToString(), status,
            workflow.CompletedOnUtc.Value - (workflow.StartedOnUtc ?? workflow.CreatedOnUtc), workflow.StateHistory.Count, workflow.ErrorMessage);
        return true;
    }

    private Task<OrionWorkflowCollection> QueryAsync(IReadOnlyCollection<WorkflowStatus>? statuses, int pageNumber, int pageSize) =>
        _workflowRepository.QueryAsync(_tenantContext.CurrentTenantId?.ToString(), statuses, pageNumber, pageSize);
}
