/*
 * Contract for the queue that holds failed jobs. Two families sit side by side: DbObjectId calls
 * that move, list, retry, delete and purge by date with a count, and string-id or request-object
 * calls that return response types for details, bulk retry, retry with a replaced payload, purge
 * and statistics. GetDeadLetterJobsAsync takes pageSize first, while the paged variant takes
 * pageNumber first.
 */
using System.Threading.Tasks;
using OElite;
using Orion.Common.DeadLetterQueue.Requests;
using Orion.Common.DeadLetterQueue.Responses;
using Orion.Common.Jobs;

namespace Orion.Services.Interfaces;

public interface IDeadLetterQueueService
{
    Task MoveToDeadLetterAsync(DbObjectId jobId, string reason);
    Task<OrionJobCollection> GetDeadLetterJobsAsync(int pageSize, int pageNumber);
    Task<PagedDeadLetterJobResponse> GetDeadLetterJobsPagedAsync(int pageNumber = 1, int pageSize = 20);
    Task<DeadLetterJobDetailsResponse> GetDeadLetterJobDetailsAsync(string jobId);
    Task<bool> RetryFromDeadLetterAsync(DbObjectId jobId);
    Task<bool> RetryFromDeadLetterQueueAsync(string jobId, string? newPayload = null);
    Task<BulkRetryResponse> BulkRetryFromDeadLetterQueueAsync(BulkRetryRequest request);
    Task<bool> DeleteFromDeadLetterAsync(DbObjectId jobId);
    Task<int> PurgeDeadLetterQueueAsync(System.DateTime olderThan);
    Task<PurgeDLQResponse> PurgeDeadLetterQueueAsync(PurgeDLQRequest request);
    Task<DLQStatistics> GetDLQStatisticsAsync();
}
