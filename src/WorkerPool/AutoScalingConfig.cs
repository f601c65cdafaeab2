namespace Orion.Services.WorkerPool;

/// <summary>
/// Configuration for worker pool auto-scaling behavior
/// </summary>
public class AutoScalingConfig
{
    /// <summary>
    /// Minimum number of workers to maintain
    /// </summary>
    public int MinWorkers { get; set; } = 1;

    /// <summary>
    /// Maximum number of workers allowed
    /// </summary>
    public int MaxWorkers { get; set; } = 10;

    /// <summary>
    /// Queue depth threshold (percentage of worker concurrency) to trigger scale-up
    /// </summary>
    public double ScaleUpThreshold { get; set; } = 0.8; // Scale up when queue is 80% full

    /// <summary>
    /// Queue depth threshold (percentage of worker concurrency) to trigger scale-down
    /// </summary>
    public double ScaleDownThreshold { get; set; } = 0.2; // Scale down when queue is 20% full

    /// <summary>
    /// How often to evaluate queue depth and scale decisions
    /// </summary>
    public TimeSpan EvaluationInterval { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Cooldown period between scaling actions to prevent oscillation
    /// </summary>
    public TimeSpan CooldownPeriod { get; set; } = TimeSpan.FromMinutes(2);
}
