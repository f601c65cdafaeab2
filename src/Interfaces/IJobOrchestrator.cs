/*
 * Job lifecycle contract. A job is created with a type, an optional payload and Normal priority by
 * default, then started, completed, failed, cancelled or retried by id, each call returning
 * success as a bool. Listings page from 1 with 50 per page, and a stored result can be read back
 * as a chosen type.
 */
using OElite;
using Orion.Common.Jobs;
using Orion.Common.Jobs.Enums;

namespace Orion.Services.Interfaces;

public interface IJobOrchestrator : IOEliteService
{
    Task<OrionJob> CreateJobAsync(
        string jobType,
        object? payload = null,
        JobPriority priority = JobPriority.Normal
    );

    Task<bool> StartJobAsync(DbObjectId jobId);
    Task<bool> CompleteJobAsync(DbObjectId jobId, object? result = null);
    Task<bool> FailJobAsync(DbObjectId jobId, string errorMessage);
    Task<bool> CancelJobAsync(DbObjectId jobId);
    Task<bool> RetryJobAsync(DbObjectId jobId);

    Task<OrionJobCollection> GetJobsAsync(
        int pageNumber = 1,
        int pageSize = 50
    );

    Task<OrionJobCollection> GetPendingJobsAsync(
        int pageNumber = 1,
        int pageSize = 50
    );

    Task<OrionJob?> GetJobAsync(DbObjectId jobId);
    Task<T?> GetJobResultAsync<T>(DbObjectId jobId);
}
