/*
 * Plain data holders for worker figures: per-worker counts and timings, and pool-wide totals,
 * capacities and breakdowns by queue and health status, all filled in by callers. The derived
 * SuccessRate counts failed jobs as part of those processed, so 10 processed with 2 failed gives
 * 0.8, and no processed jobs give 1.0.
 */
namespace Orion.Services.WorkerPool;

/// <summary>
/// Worker performance metrics
/// </summary>
public class WorkerPerformanceMetrics
{
    public string WorkerId { get; set; } = string.Empty;
    public int JobsProcessed { get; set; }
    public int JobsFailed { get; set; }
    public TimeSpan AverageProcessingTime { get; set; }
    public DateTime LastActivity { get; set; }
    public int StatusChanges { get; set; }
    
    /// <summary>
    /// Success rate (0.0 to 1.0)
    /// </summary>
    public double SuccessRate => JobsProcessed > 0 ? (double)(JobsProcessed - JobsFailed) / JobsProcessed : 1.0;
}

/// <summary>
/// Worker pool statistics
/// </summary>
public class WorkerPoolStatistics
{
    public int TotalWorkers { get; set; }
    public int HealthyWorkers { get; set; }
    public int ActiveWorkers { get; set; }
    public Dictionary<string, int> WorkersByQueue { get; set; } = new();
    public Dictionary<Common.Workers.WorkerHealthStatus, int> WorkersByStatus { get; set; } = new();
    public int TotalCapacity { get; set; }
    public int UsedCapacity { get; set; }
    /// <summary>
    /// Set by callers like the other fields; nothing here derives it from TotalCapacity and
    /// UsedCapacity.
    /// </summary>
    public double UtilizationRate { get; set; }
}
