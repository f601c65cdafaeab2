/*
 * Declares a backend-neutral job queue API in which every operation except InitializeAsync and
 * GetQueueNamesAsync is addressed by queue name. Jobs go in and out as OrionJob instances, and a
 * queue's length, existence and contents can be inspected or purged.
 */
namespace Orion.Services.Interfaces;

/// <summary>
/// Abstracts queue management for different messaging systems
/// </summary>
public interface IQueueManager
{
    Task InitializeAsync(CancellationToken ct = default);
    Task EnqueueJobAsync(string queueName, Orion.Common.Jobs.OrionJob job, CancellationToken ct = default);
    Task<Orion.Common.Jobs.OrionJob> DequeueJobAsync(string queueName, CancellationToken ct = default);
    Task<int> GetQueueLengthAsync(string queueName, CancellationToken ct = default);
    Task<List<string>> GetQueueNamesAsync(CancellationToken ct = default);
    Task PurgeQueueAsync(string queueName, CancellationToken ct = default);
    Task<bool> IsQueueExistsAsync(string queueName, CancellationToken ct = default);
}
