/*
 * Creates, starts, finishes, retries and reads jobs for the caller, taking tenant, application,
 * namespace and user from the injected contexts. A job moves from Pending to Running, then to
 * Completed, Failed or Cancelled through FinishAsync; only a Failed job can be put back to
 * Pending. Single jobs are fetched through GetOwnedAsync, while lists go through the repository's
 * tenant filter. Finishing as Completed or Failed also reports a duration to the metrics service.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OElite;
using Orion.Common.Interfaces;
using Orion.Common.Jobs;
using Orion.Common.Jobs.Enums;
using Orion.Data.Interfaces;
using Orion.Services.Interfaces;
using Orion.Services.Telemetry;

namespace Orion.Services.Jobs;

/// <summary>
/// Job lifecycle over the job repository: jobs are owned by the caller's tenant, application and
/// namespace, keep their payload and result as JSON text, and a finished job does not start again.
/// </summary>
public class JobOrchestrator : IJobOrchestrator, IScopedService
{
    private readonly IJobRepository _jobRepository;
    private readonly ITenantContext _tenantContext;
    private readonly IApplicationContext _applicationContext;
    private readonly IUserContext _userContext;
    private readonly IWorkflowMetricsService _metrics;
    private readonly ILogger<JobOrchestrator> _logger;

    public JobOrchestrator(
        IJobRepository jobRepository,
        ITenantContext tenantContext,
        IApplicationContext applicationContext,
        IUserContext userContext,
        IWorkflowMetricsService metrics,
        ILogger<JobOrchestrator> logger)
    {
        _jobRepository = jobRepository ?? throw new ArgumentNullException(nameof(jobRepository));
        _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));
        _applicationContext = applicationContext ?? throw new ArgumentNullException(nameof(applicationContext));
        _userContext = userContext ?? throw new ArgumentNullException(nameof(userContext));
        _metrics = metrics ?? throw new ArgumentNullException(nameof(metrics));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<OrionJob> CreateJobAsync(string jobType, object? payload = null, JobPriority priority = JobPriority.Normal)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jobType);

        // AddAsync assigns a new id. Name and JobType both take jobType, and a null payload stays
        // null rather than becoming the JSON text null.
        var job = await _jobRepository.AddAsync(new OrionJob
        {
            Name = jobType,
            JobType = jobType,
            Payload = payload == null ? null : JsonSerializer.Serialize(payload),
            Priority = priority,
            Status = JobStatus.Pending,
            OwnerTenantId = _tenantContext.CurrentTenantId,
            OwnerApplicationId = _applicationContext.CurrentApplicationId,
            Namespace = _applicationContext.CurrentNamespace,
            CreatedBy = _userContext.CurrentUserId?.ToString()
        });

        _logger.LogInformation("Created job {JobId} of type {JobType}", job.Id, jobType);
        return job;
    }

    public async Task<bool> StartJobAsync(DbObjectId jobId)
    {
        var job = await GetOwnedAsync(jobId);
        // Running is accepted again, so a repeated start succeeds; any finished job is refused.
        if (job == null || (job.Status != JobStatus.Pending && job.Status != JobStatus.Running))
            return false;

        job.Status = JobStatus.Running;
        // Keeps the first start time when the job was already running, so the measured duration
        // covers the whole run.
        job.StartedOnUtc ??= DateTime.UtcNow;
        await _jobRepository.UpdateJobAsync(job);
        _logger.LogInformation("Started job {JobId}", jobId);
        return true;
    }

    public Task<bool> CompleteJobAsync(DbObjectId jobId, object? result = null) =>
        FinishAsync(jobId, JobStatus.Completed, job => job.Result = result == null ? null : JsonSerializer.Serialize(result));

    public Task<bool> FailJobAsync(DbObjectId jobId, string errorMessage) =>
        FinishAsync(jobId, JobStatus.Failed, job => job.ErrorMessage = errorMessage);

    /// <summary>
    /// A cancel stores nothing besides the status and the completion time.
    /// </summary>
    public Task<bool> CancelJobAsync(DbObjectId jobId) => FinishAsync(jobId, JobStatus.Cancelled, _ => { });

    public async Task<bool> RetryJobAsync(DbObjectId jobId)
    {
        var job = await GetOwnedAsync(jobId);
        if (job == null || job.Status != JobStatus.Failed)
            return false;

        // The error and timing are cleared so the next run is measured from its own start; the
        // first retry sets RetryCount to 1.
        job.Status = JobStatus.Pending;
        job.RetryCount++;
        job.ErrorMessage = null;
        job.StartedOnUtc = null;
        job.CompletedOnUtc = null;
        await _jobRepository.UpdateJobAsync(job);
        _logger.LogInformation("Job {JobId} queued for retry {RetryCount}", jobId, job.RetryCount);
        return true;
    }

    public Task<OrionJobCollection> GetJobsAsync(int pageNumber = 1, int pageSize = 50) =>
        QueryAsync(null, pageNumber, pageSize);

    public Task<OrionJobCollection> GetPendingJobsAsync(int pageNumber = 1, int pageSize = 50) =>
        QueryAsync(JobStatus.Pending, pageNumber, pageSize);

    public Task<OrionJob?> GetJobAsync(DbObjectId jobId) => GetOwnedAsync(jobId);

    public async Task<T?> GetJobResultAsync<T>(DbObjectId jobId)
    {
        var job = await GetOwnedAsync(jobId);
        // A missing job, another tenant's job and a job with no result all give default(T); JSON
        // that does not fit T throws JsonException.
        return job?.Result == null ? default : JsonSerializer.Deserialize<T>(job.Result);
    }

    /// <summary>The job when the caller's tenant reaches it; another tenant's job is not found.</summary>
    private async Task<OrionJob?> GetOwnedAsync(DbObjectId jobId)
    {
        var job = await _jobRepository.GetByIdAsync(jobId);
        // Uses the job's IsReachableBy, which is a different check from the exact-owner filter
        // that QueryAsync relies on through the repository.
        return job?.IsReachableBy(_tenantContext.CurrentTenantId) == true ? job : null;
    }

    /// <summary>
    /// The current tenant becomes the filter; with no tenant, only jobs without an owner tenant are
    /// listed.
    /// </summary>
    private Task<OrionJobCollection> QueryAsync(JobStatus? status, int pageNumber, int pageSize) =>
        _jobRepository.QueryJobsAsync(new JobQuery
        {
            Status = status,
            TenantId = _tenantContext.CurrentTenantId?.ToString(),
            PageNumber = pageNumber,
            PageSize = pageSize
        });

    /// <summary>Ends a job that has not ended yet: Completed and Failed are reported to the metrics.</summary>
    private async Task<bool> FinishAsync(DbObjectId jobId, JobStatus status, Action<OrionJob> apply)
    {
        var job = await GetOwnedAsync(jobId);
        // A Pending job can be finished directly, as well as a Running one.
        if (job == null || job.Status is JobStatus.Completed or JobStatus.Failed or JobStatus.Cancelled)
            return false;

        job.Status = status;
        job.CompletedOnUtc = DateTime.UtcNow;
        // Applied before the save, so the result or error message is stored in the same update.
        apply(job);
        await _jobRepository.UpdateJobAsync(job);

        if (status != JobStatus.Cancelled)
        {
            // The duration is completion time minus start time, or minus creation time when the
            // job never started: a job started at 10:00:00 and completed at 10:00:30 gives 30
            // seconds.
            _metrics.RecordJobExecution(job.Id.ToString(), null, job.JobType, status,
                job.CompletedOnUtc.Value - (job.StartedOnUtc ?? job.CreatedOnUtc), job.ErrorMessage);
        }

        _logger.LogInformation("Job {JobId} is now {Status}", jobId, status);
        return true;
    }
}
