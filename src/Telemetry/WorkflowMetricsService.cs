/*
 * Records workflow telemetry, writing starts, completions, state changes, job runs, usage and
 * errors to the logger, and opening a short tracing activity for each workflow start. Starts and
 * completions are also kept in an in-memory dictionary keyed by workflow id.
 * GetPerformanceSummaryAsync filters that dictionary by start time and tenant to count outcomes
 * and average durations. The dictionary lives only as long as this instance, and nothing here
 * removes entries from it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Orion.Services.Telemetry;

/// <summary>
/// Service for tracking workflow metrics, performance, and errors
/// </summary>
public class WorkflowMetricsService : IWorkflowMetricsService
{
    private readonly ILogger<WorkflowMetricsService> _logger;
    private readonly ActivitySource _activitySource;
    /// <summary>
    /// Concurrent because recording calls can arrive from several threads; it holds one entry per
    /// workflow id, and a later start for the same id replaces the earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, WorkflowRun> _runs = new();

    public WorkflowMetricsService(ILogger<WorkflowMetricsService> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _activitySource = new ActivitySource("Orion.WorkflowMetrics");
    }
    
    public void RecordWorkflowStart(string workflowId, string workflowDefinitionId, string tenantId)
    {
        // StartActivity returns null when nothing listens to the source, hence the
        // null-conditional tag calls; the using ends the activity when this method returns, so it
        // spans only the recording, not the workflow.
        using var activity = _activitySource.StartActivity("Workflow.Start", ActivityKind.Server);
        activity?.SetTag("workflow.id", workflowId);
        activity?.SetTag("workflow.definitionId", workflowDefinitionId);
        activity?.SetTag("tenant.id", tenantId);
        _runs[workflowId] = new WorkflowRun(tenantId, DateTime.UtcNow, null, null);
        
        _logger.LogInformation("Workflow {WorkflowId} started", workflowId);
    }

    public void RecordWorkflowCompletion(
        string workflowId,
        Common.Workflows.Enums.WorkflowStatus status,
        TimeSpan duration,
        int stepsExecuted,
        string? errorMessage = null)
    {
        // A completion without a recorded start adds an entry with no tenant and a start worked
        // back from now: finishing at 12:00:10 after 10 s gives a start of 12:00:00. Otherwise the
        // copy made by with keeps the recorded tenant and start. Entries without a tenant are left
        // out whenever the summary filters by tenant.
        _runs.AddOrUpdate(workflowId,
            _ => new WorkflowRun(null, DateTime.UtcNow - duration, status, duration),
            (_, run) => run with { Status = status, Duration = duration });
        _logger.LogInformation(
            "Workflow {WorkflowId} completed: {Status} in {Duration}s",
            workflowId, status, duration.TotalSeconds);
    }

    public void RecordStateTransition(string workflowId, string fromState, string toState, string? triggeredBy)
    {
        // Only logged; triggeredBy is not written anywhere.
        _logger.LogDebug(
            "Workflow {WorkflowId}: {FromState} -> {ToState}",
            workflowId, fromState, toState);
    }
    
    public void RecordJobExecution(
        string jobId,
        string workflowId,
        string jobType,
        Common.Jobs.Enums.JobStatus status,
        TimeSpan duration,
        string? errorMessage = null)
    {
        // Only the id and status are logged; the other arguments are not used.
        _logger.LogDebug(
            "Job {JobId} completed: {Status}",
            jobId, status);
    }

    public void RecordUsageMetric(string tenantId, string metricName, long value, Dictionary<string, string>? tags = null)
    {
        // Only logged; tags are not used.
        _logger.LogDebug("Usage: {Metric} = {Value} (tenant: {Tenant})", metricName, value, tenantId);
    }

    /// <summary>
    /// Summarises the workflows started in the date range (of the tenant, where given): how many, how
    /// many completed and failed, and the average duration of those that finished.
    /// </summary>
    public Task<WorkflowPerformanceSummary> GetPerformanceSummaryAsync(DateTime startDate, DateTime endDate, string? tenantId = null)
    {
        // Both ends of the range are inclusive and are compared against start times stamped with
        // DateTime.UtcNow; a null tenantId takes every tenant.
        var runs = _runs.Values
            .Where(r => r.StartedUtc >= startDate && r.StartedUtc <= endDate && (tenantId == null || r.TenantId == tenantId))
            .ToList();
        // Only finished runs have a duration, so started but unfinished ones count in
        // TotalWorkflows but not in the average or either outcome count. Durations of 2 s and 4 s
        // average to 3 s, and with none the average is zero.
        var durations = runs.Where(r => r.Duration.HasValue).Select(r => r.Duration!.Value.Ticks).ToList();

        return Task.FromResult(new WorkflowPerformanceSummary
        {
            TotalWorkflows = runs.Count,
            CompletedWorkflows = runs.Count(r => r.Status == Common.Workflows.Enums.WorkflowStatus.Completed),
            FailedWorkflows = runs.Count(r => r.Status == Common.Workflows.Enums.WorkflowStatus.Failed),
            AverageDuration = durations.Count > 0 ? TimeSpan.FromTicks((long)durations.Average()) : TimeSpan.Zero
        });
    }

    public void RecordError(string workflowId, string errorType, string errorMessage, string? stackTrace = null, Dictionary<string, string>? context = null)
    {
        // Stack trace and context are not logged.
        _logger.LogError(
            "Workflow {WorkflowId} error: {ErrorType} - {Message}",
            workflowId, errorType, errorMessage);
    }
}

/// <summary>
/// One workflow as recorded: its tenant and start, and its outcome once it finished.
/// </summary>
internal sealed record WorkflowRun(
    string? TenantId,
    DateTime StartedUtc,
    Common.Workflows.Enums.WorkflowStatus? Status,
    TimeSpan? Duration);

/// <summary>
/// Performance summary for workflows
/// </summary>
public class WorkflowPerformanceSummary
{
    public int TotalWorkflows { get; set; }
    public int CompletedWorkflows { get; set; }
    public int FailedWorkflows { get; set; }
    public TimeSpan AverageDuration { get; set; }
}
