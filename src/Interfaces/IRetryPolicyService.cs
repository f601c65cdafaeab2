using System;
using System.Threading.Tasks;
using Orion.Common.Jobs;
using Orion.Services.Jobs;
using OElite;

namespace Orion.Services.Interfaces
{
    /// <summary>
    /// Service for implementing exponential backoff retry policies
    /// </summary>
    public interface IRetryPolicyService
    {
        /// <summary>
        /// Calculate the next retry delay based on configured strategy
        /// </summary>
        TimeSpan CalculateDelay(OrionJob job, RetryStrategy strategy);

        /// <summary>
        /// Check if a job should be retried
        /// </summary>
        bool ShouldRetry(OrionJob job, TimeSpan? maxDuration = null);

        /// <summary>
        /// Schedule a retry with exponential backoff
        /// </summary>
        Task<OrionJob> ScheduleRetryAsync(DbObjectId jobId, RetryStrategy strategy = RetryStrategy.Exponential);

        /// <summary>
        /// Reset retry count for a job
        /// </summary>
        Task<bool> ResetRetryCountAsync(DbObjectId jobId);

        /// <summary>
        /// Get the total time spent retrying
        /// </summary>
        Task<RetryStatistics> GetRetryStatisticsAsync(DbObjectId jobId);
    }
}

namespace Orion.Services.Jobs
{
    /// <summary>
    /// Retry strategy types
    /// </summary>
    public enum RetryStrategy
    {
        /// <summary>
        /// Fixed delay between retries
        /// Formula: delay = fixed_delay_seconds
        /// </summary>
        Fixed,

        /// <summary>
        /// Linear increase in delay
        /// Formula: delay = base_delay * retry_count
        /// </summary>
        Linear,

        /// <summary>
        /// Exponential backoff with jitter
        /// Formula: delay = base_delay * (2 ^ retry_count) + random_jitter
        /// </summary>
        Exponential,

        /// <summary>
        /// Custom formula
        /// </summary>
        Custom
    }
}
