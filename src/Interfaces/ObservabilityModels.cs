using Orion.Common.Jobs.Enums;
using Orion.Common.Jobs;
using Orion.Common.RegionalCompliance.Responses;
using Orion.Common.Workflows;

namespace Orion.Services.Interfaces
{
    /// <summary>
    /// Queue statistics response model.
    /// </summary>
    public class QueueStats
    {
        /// <summary>
        /// Gets or sets the queue name.
        /// </summary>
        public string QueueName { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the current queue length (number of pending jobs).
        /// </summary>
        public long QueueLength { get; set; }

        /// <summary>
        /// Gets or sets the number of jobs processed today.
        /// </summary>
        public long ProcessedCount { get; set; }

        /// <summary>
        /// Gets or sets the number of jobs that failed today.
        /// </summary>
        public long FailedCount { get; set; }

        /// <summary>
        /// Gets or sets the average job processing time in milliseconds.
        /// </summary>
        public double AverageProcessingTimeMs { get; set; }

        /// <summary>
        /// Gets or sets when this queue was last processed.
        /// </summary>
        public DateTime LastProcessedAt { get; set; }
    }

    /// <summary>
    /// Health status response model.
    /// </summary>
    public class HealthStatus
    {
        /// <summary>
        /// Gets or sets the overall health status.
        /// </summary>
        public string Status { get; set; } = "Healthy";

        /// <summary>
        /// Gets or sets individual component health checks.
        /// </summary>
        public Dictionary<string, ComponentHealth> Components { get; set; } = new();

        /// <summary>
        /// Gets or sets the timestamp when health check was performed.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Gets or sets error message if health check failed.
        /// </summary>
        public string? Error { get; set; }
    }

    /// <summary>
    /// Component health status.
    /// </summary>
    public class ComponentHealth
    {
        /// <summary>
        /// Gets or sets the health status.
        /// </summary>
        public string Status { get; set; } = "Healthy";

        /// <summary>
        /// Gets or sets a descriptive message about the health status.
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// Gets or sets the response time.
        /// </summary>
        public TimeSpan? ResponseTime { get; set; }
    }

    /// <summary>
    /// Job metrics for a specific time period.
    /// </summary>
    public class JobMetrics
    {
        /// <summary>
        /// Gets or sets the start time of the metrics period.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the job status being measured.
        /// </summary>
        public JobStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the count of jobs in this period.
        /// </summary>
        public long Count { get; set; }

        /// <summary>
        /// Gets or sets the average execution time in milliseconds.
        /// </summary>
        public double AverageExecutionTimeMs { get; set; }

        /// <summary>
        /// Gets or sets the success rate (0.0 to 1.0).
        /// </summary>
        public double SuccessRate { get; set; }
    }

    /// <summary>
    /// Performance metrics snapshot.
    /// </summary>
    public class PerformanceMetrics
    {
        /// <summary>
        /// Gets or sets the timestamp when metrics were captured.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Gets or sets the average job execution latency in milliseconds.
        /// </summary>
        public double AverageJobLatencyMs { get; set; }

        /// <summary>
        /// Gets or sets the 95th percentile job execution latency.
        /// </summary>
        public double P95JobLatencyMs { get; set; }

        /// <summary>
        /// Gets or sets the 99th percentile job execution latency.
        /// </summary>
        public double P99JobLatencyMs { get; set; }

        /// <summary>
        /// Gets or sets the current throughput (jobs per second).
        /// </summary>
        public double JobsPerSecond { get; set; }

        /// <summary>
        /// Gets or sets the average workflow execution latency.
        /// </summary>
        public double AverageWorkflowLatencyMs { get; set; }

        /// <summary>
        /// Gets or sets the average queue processing time.
        /// </summary>
        public double AverageQueueProcessingTimeMs { get; set; }

        /// <summary>
        /// Gets or sets the number of active connections.
        /// </summary>
        public long ActiveConnections { get; set; }

        /// <summary>
        /// Gets or sets the CPU usage percentage.
        /// </summary>
        public double CpuUsagePercent { get; set; }

        /// <summary>
        /// Gets or sets the memory usage in bytes.
        /// </summary>
        public long MemoryUsageBytes { get; set; }
    }

    /// <summary>
    /// Queue statistics collection.
    /// </summary>
    public class QueueStatsCollection : List<QueueStats>
    {
        /// <summary>
        /// Gets or sets the total number of queue records.
        /// </summary>
        public int TotalRecordsCount { get; set; }
    }

    /// <summary>
    /// Job metrics collection.
    /// </summary>
    public class JobMetricsCollection : List<JobMetrics>
    {
        /// <summary>
        /// Gets or sets the total number of job metrics records.
        /// </summary>
        public int TotalRecordsCount { get; set; }

        /// <summary>
        /// Gets or sets the starting timestamp.
        /// </summary>
        public DateTime From { get; set; }

        /// <summary>
        /// Gets or sets the ending timestamp.
        /// </summary>
        public DateTime To { get; set; }
    }

    /// <summary>
    /// Alert collection.
    /// </summary>
    public class AlertCollection : List<Alert>
    {
        /// <summary>
        /// Gets or sets the total number of alert records.
        /// </summary>
        public int TotalRecordsCount { get; set; }

        /// <summary>
        /// Gets or sets the number of active alerts.
        /// </summary>
        public int ActiveAlertsCount { get; set; }

        /// <summary>
        /// Gets or sets the number of critical alerts.
        /// </summary>
        public int CriticalAlertsCount { get; set; }
    }

    /// <summary>
    /// Data location response with regional distribution.
    /// </summary>
    public class DataLocationResponse
    {
        /// <summary>
        /// Gets or sets regional distribution information.
        /// </summary>
        public required List<RegionalDataDistribution> RegionalDistribution { get; set; }

        /// <summary>
        /// Gets or sets the total data size across all regions.
        /// </summary>
        public long TotalDataSizeBytes { get; set; }

        /// <summary>
        /// Gets or sets the total entity count.
        /// </summary>
        public long TotalEntityCount { get; set; }

        /// <summary>
        /// Gets or sets whether data location is compliant with residency requirements.
        /// </summary>
        public bool IsCompliant { get; set; }

        /// <summary>
        /// Gets or sets any compliance violations.
        /// </summary>
        public List<ComplianceViolation>? Violations { get; set; }

        /// <summary>
        /// Gets or sets the timestamp when location was determined.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Session analytics data.
    /// </summary>
    public class SessionAnalytics
    {
        /// <summary>
        /// Gets or sets the total sessions.
        /// </summary>
        public int TotalSessions { get; set; }

        /// <summary>
        /// Gets or sets the active sessions count.
        /// </summary>
        public int ActiveSessions { get; set; }

        /// <summary>
        /// Gets or sets the suspicious sessions count.
        /// </summary>
        public int SuspiciousSessions { get; set; }

        /// <summary>
        /// Gets or sets the average session duration in minutes.
        /// </summary>
        public double AverageSessionDuration { get; set; }

        /// <summary>
        /// Gets or sets top locations by session count.
        /// </summary>
        public List<LocationStats> TopLocations { get; set; } = new();

        /// <summary>
        /// Gets or sets top devices by session count.
        /// </summary>
        public List<DeviceStats> TopDevices { get; set; } = new();

        /// <summary>
        /// Gets or sets hourly session breakdown.
        /// </summary>
        public List<HourlyStats> HourlyBreakdown { get; set; } = new();
    }

    /// <summary>
    /// Location statistics.
    /// </summary>
    public class LocationStats
    {
        /// <summary>
        /// Gets or sets the location name.
        /// </summary>
        public string Location { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the session count.
        /// </summary>
        public int SessionCount { get; set; }

        /// <summary>
        /// Gets or sets the unique users count.
        /// </summary>
        public int UniqueUsers { get; set; }
    }

    /// <summary>
    /// Device statistics.
    /// </summary>
    public class DeviceStats
    {
        /// <summary>
        /// Gets or sets the device name.
        /// </summary>
        public string Device { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the session count.
        /// </summary>
        public int SessionCount { get; set; }

        /// <summary>
        /// Gets or sets the unique users count.
        /// </summary>
        public int UniqueUsers { get; set; }
    }

    /// <summary>
    /// Hourly statistics.
    /// </summary>
    public class HourlyStats
    {
        /// <summary>
        /// Gets or sets the hour of day (0-23).
        /// </summary>
        public int Hour { get; set; }

        /// <summary>
        /// Gets or sets the session count.
        /// </summary>
        public int SessionCount { get; set; }

        /// <summary>
        /// Gets or sets the login count.
        /// </summary>
        public int LoginCount { get; set; }
    }

    /// <summary>
    /// Represents a workflow step execution result.
    /// </summary>
    public class StepExecutionResult
    {
        /// <summary>
        /// Gets or sets the step identifier.
        /// </summary>
        public string StepId { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the execution success flag.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the output result data.
        /// </summary>
        public string? Output { get; set; }

        /// <summary>
        /// Gets or sets the error message if failed.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the execution duration in milliseconds.
        /// </summary>
        public long DurationMs { get; set; }

        /// <summary>
        /// Gets or sets the retry count.
        /// </summary>
        public int RetryCount { get; set; }

        /// <summary>
        /// Gets or sets the updated context variables after execution.
        /// </summary>
        public Dictionary<string, object> UpdatedVariables { get; set; } = new();

        /// <summary>
        /// Gets or sets whether compensation is required.
        /// </summary>
        public bool CompensationRequired { get; set; }

        /// <summary>
        /// Gets or sets the next step ID if determined dynamically.
        /// </summary>
        public string? NextStepId { get; set; }
    }

    /// <summary>
    /// Represents parallel branch execution result.
    /// </summary>
    public class ParallelBranchResult
    {
        /// <summary>
        /// Gets or sets whether all branches completed successfully.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the completed branch count.
        /// </summary>
        public int CompletedBranches { get; set; }

        /// <summary>
        /// Gets or sets the total branch count.
        /// </summary>
        public int TotalBranches { get; set; }

        /// <summary>
        /// Gets or sets the error message if any branch failed.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets individual branch results.
        /// </summary>
        public Dictionary<string, StepExecutionResult> BranchResults { get; set; } = new();
    }

    /// <summary>
    /// Represents conditional branch execution result.
    /// </summary>
    public class ConditionalBranchResult
    {
        /// <summary>
        /// Gets or sets the executed branch identifier.
        /// </summary>
        public string? ExecutedBranchId { get; set; }

        /// <summary>
        /// Gets or sets whether the branch execution succeeded.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the branch execution result.
        /// </summary>
        public StepExecutionResult? BranchResult { get; set; }

        /// <summary>
        /// Gets or sets the error message if failed.
        /// </summary>
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Represents loop execution result.
    /// </summary>
    public class LoopExecutionResult
    {
        /// <summary>
        /// Gets or sets whether the loop completed successfully.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the number of iterations completed.
        /// </summary>
        public int IterationsCompleted { get; set; }

        /// <summary>
        /// Gets or sets the maximum iterations allowed.
        /// </summary>
        public int MaxIterations { get; set; }

        /// <summary>
        /// Gets or sets the error message if failed.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets whether loop was broken early.
        /// </summary>
        public bool BrokenEarly { get; set; }

        /// <summary>
        /// Gets or sets individual iteration results.
        /// </summary>
        public List<StepExecutionResult> IterationResults { get; set; } = new();
    }

    /// <summary>
    /// Represents human task execution result.
    /// </summary>
    public class HumanTaskResult
    {
        /// <summary>
        /// Gets or sets whether the task is completed.
        /// </summary>
        public bool Completed { get; set; }

        /// <summary>
        /// Gets or sets whether the task was approved.
        /// </summary>
        public bool Approved { get; set; }

        /// <summary>
        /// Gets or sets the task identifier.
        /// </summary>
        public string? TaskId { get; set; }

        /// <summary>
        /// Gets or sets the approver identifier.
        /// </summary>
        public string? ApproverId { get; set; }

        /// <summary>
        /// Gets or sets the task completion timestamp.
        /// </summary>
        public DateTime? CompletedAtUtc { get; set; }

        /// <summary>
        /// Gets or sets the task response data.
        /// </summary>
        public Dictionary<string, object>? FormData { get; set; }

        /// <summary>
        /// Gets or sets the error message if failed.
        /// </summary>
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Represents timeout execution result.
    /// </summary>
    public class TimeoutResult
    {
        /// <summary>
        /// Gets or sets whether the step timed out.
        /// </summary>
        public bool TimedOut { get; set; }

        /// <summary>
        /// Gets or sets the timeout deadline.
        /// </summary>
        public DateTime? DeadlineUtc { get; set; }

        /// <summary>
        /// Gets or sets the timed out step identifier.
        /// </summary>
        public string? TimedOutStepId { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Represents workflow parse result from natural language.
    /// </summary>
    public class WorkflowParseResult
    {
        /// <summary>
        /// Gets or sets whether parsing was successful.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the parsed workflow definition.
        /// </summary>
        public WorkflowDefinition? Definition { get; set; }

        /// <summary>
        /// Gets or sets the error message if failed.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the validation result.
        /// </summary>
        public WorkflowValidationResult Validation { get; set; } = new();

        /// <summary>
        /// Gets or sets the generated DSL code.
        /// </summary>
        public string? GeneratedDsl { get; set; }

        /// <summary>
        /// Gets or sets the model used for parsing.
        /// </summary>
        public string? Model { get; set; }

        /// <summary>
        /// Gets or sets the tokens used for this parse.
        /// </summary>
        public int TokensUsed { get; set; }
    }
}
