/*
 * Declares telemetry hooks for workflow start and completion, state transitions, job runs,
 * per-tenant usage counters and errors, plus one query that summarises performance between two
 * dates. Each recording method returns void, and only GetPerformanceSummaryAsync is asynchronous.
 */
using Orion.Common.Jobs.Enums;
using Orion.Common.Workflows.Enums;
using System;
using System.Threading.Tasks;

namespace Orion.Services.Telemetry
{
    /// <summary>
    /// Service for collecting, aggregating, and exporting workflow telemetry metrics
    /// </summary>
    public interface IWorkflowMetricsService
    {
        void RecordWorkflowStart(string workflowId, string workflowDefinitionId, string tenantId);
        void RecordWorkflowCompletion(string workflowId, WorkflowStatus status, TimeSpan duration, int stepsExecuted, string? errorMessage = null);
        void RecordStateTransition(string workflowId, string fromState, string toState, string? triggeredBy);
        /// <summary>
        /// workflowId is nullable, so a job run can be recorded without a workflow.
        /// </summary>
        void RecordJobExecution(string jobId, string? workflowId, string jobType, JobStatus status, TimeSpan duration, string? errorMessage = null);
        void RecordUsageMetric(string tenantId, string metricName, long value, Dictionary<string, string>? tags = null);
        Task<WorkflowPerformanceSummary> GetPerformanceSummaryAsync(DateTime startDate, DateTime endDate, string? tenantId = null);
        void RecordError(string workflowId, string errorType, string errorMessage, string? stackTrace = null, Dictionary<string, string>? context = null);
    }
}
