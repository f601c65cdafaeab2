/*
 * Declares an asynchronous contract where every operation but listing targets one queue by name
 * and each returns its own response type.
 */
#region

using Orion.Common.Queues.Requests;
using Orion.Common.Queues.Responses;

#endregion

namespace Orion.Services.Interfaces;

public interface IQueueManagementService
{
    Task<QueueListResponse> GetQueuesAsync(string? tenantId = null, string? applicationId = null, CancellationToken ct = default);
    Task<QueueStatsResponse> GetQueueStatsAsync(string queueName, CancellationToken ct = default);
    Task<QueueOperationResponse> PauseQueueAsync(string queueName, CancellationToken ct = default);
    Task<QueueOperationResponse> ResumeQueueAsync(string queueName, CancellationToken ct = default);
    /// <summary>
    /// Purge and reprioritize also take a request object, unlike stats, pause and resume.
    /// </summary>
    Task<PurgeQueueResponse> PurgeQueueAsync(string queueName, PurgeQueueRequest request, CancellationToken ct = default);
    /// <summary>
    /// Paging defaults to page one of twenty jobs; status and priority filters are plain strings.
    /// </summary>
    Task<QueueJobsResponse> GetQueueJobsAsync(string queueName, int pageNumber = 1, int pageSize = 20, string? statusFilter = null, string? priorityFilter = null, CancellationToken ct = default);
    Task<ReprioritizeResponse> ReprioritizeJobsAsync(string queueName, ReprioritizeRequest request, CancellationToken ct = default);
}
