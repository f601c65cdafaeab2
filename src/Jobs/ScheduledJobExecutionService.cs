/*
 * Runs as a hosted background loop that, every ten seconds, asks the job repository for pending
 * jobs and runs each through the job orchestrator, at most five at a time. Each poll opens one DI
 * scope whose repository and orchestrator are shared by every job in that batch until all of them
 * finish. A job is marked running, executed, then marked completed or failed. A successful job
 * with a cron expression spawns a new pending job for its next occurrence, and a failed job is
 * retried with exponential backoff. The semaphore that caps concurrency is also what lets shutdown
 * wait for in-flight jobs.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Orion.Common.Jobs;
using Orion.Common.Jobs.Enums;
using Orion.Data.Interfaces;
using Orion.Services.Interfaces;

namespace Orion.Services.Jobs
{
    /// <summary>
    /// Background service that executes scheduled recurring jobs based on their cron expressions.
    /// Polls for pending jobs that are due and executes them.
    /// </summary>
    public class ScheduledJobExecutionService : BackgroundService
    {
        private readonly ILogger<ScheduledJobExecutionService> _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly TimeSpan _pollInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Sets the semaphore's starting count and the number of slots StopAsync must take to be
        /// sure no job is running.
        /// </summary>
        private const int MaxConcurrentJobs = 5;
        private readonly SemaphoreSlim _executionSemaphore = new SemaphoreSlim(MaxConcurrentJobs);

        public ScheduledJobExecutionService(
            ILogger<ScheduledJobExecutionService> logger,
            IServiceProvider serviceProvider)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Scheduled Job Execution Service started");

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Any exception from a poll is logged here so one bad batch does not end the
                    // loop.
                    await ProcessScheduledJobsAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing scheduled jobs");
                }

                // Waits between polls even when the batch failed; a stop request ends the wait
                // early.
                await Task.Delay(_pollInterval, stoppingToken);
            }

            _logger.LogInformation("Scheduled Job Execution Service stopped");
        }

        private async Task ProcessScheduledJobsAsync(CancellationToken cancellationToken)
        {
            // The scope stays open until Task.WhenAll returns, so the scoped services outlive
            // every job task that uses them.
            using var scope = _serviceProvider.CreateScope();
            var jobRepository = scope.ServiceProvider.GetRequiredService<IJobRepository>();
            var jobOrchestrator = scope.ServiceProvider.GetRequiredService<IJobOrchestrator>();

            // Find jobs that are ready to execute
            var query = new JobQuery
            {
                Status = JobStatus.Pending,
                ScheduledTimeUtc = DateTime.UtcNow
            };
            // The query passes the current UTC time along with the Pending status.
            var readyJobs = await jobRepository.QueryJobsAsync(query);

            if (readyJobs == null || readyJobs.Count == 0)
            {
                return; // No jobs ready
            }

            _logger.LogInformation("Processing {Count} scheduled jobs", readyJobs.Count);

            // Execute jobs in parallel (limited by semaphore)
            var tasks = readyJobs.Select(job =>
                ExecuteScheduledJobSafeAsync(job, jobRepository, jobOrchestrator, cancellationToken));

            // Waits for the whole batch, so the next poll starts only after every job here has
            // finished or failed.
            await Task.WhenAll(tasks);
        }

        private async Task ExecuteScheduledJobSafeAsync(
            OrionJob job,
            IJobRepository jobRepository,
            IJobOrchestrator jobOrchestrator,
            CancellationToken cancellationToken)
        {
            // The wait sits outside the try, so a cancelled wait throws without calling Release on
            // a slot it never got, and the exception reaches ExecuteAsync through Task.WhenAll.
            await _executionSemaphore.WaitAsync(cancellationToken);
            try
            {
                await ExecuteScheduledJobAsync(job, jobRepository, jobOrchestrator, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to execute scheduled job {JobId} ({Name})", job.Id, job.Name);
            }
            finally
            {
                _executionSemaphore.Release();
            }
        }

        private async Task ExecuteScheduledJobAsync(
            OrionJob job,
            IJobRepository jobRepository,
            IJobOrchestrator jobOrchestrator,
            CancellationToken cancellationToken)
        {
            _logger.LogInformation("Executing scheduled job {JobId} ({Name})", job.Id, job.Name);

            try
            {
                // Mark as running
                job.Status = JobStatus.Running;
                job.StartedOnUtc = DateTime.UtcNow;
                // Saves the Running state before execution, so the job is no longer Pending while
                // it runs.
                await jobRepository.UpdateJobAsync(job);

                // Execute the job
                var success = await jobOrchestrator.StartJobAsync(job.Id);

                // Update job status based on execution result
                job.Status = success ? JobStatus.Completed : JobStatus.Failed;
                job.CompletedOnUtc = DateTime.UtcNow;

                // Handle recurring jobs - schedule next occurrence
                if (!string.IsNullOrWhiteSpace(job.CronExpression) && success)
                {
                    // Only a successful job with a non-blank cron expression gets a follow-up job.
                    // A failed recurring job goes to retry handling instead.
                    await ScheduleNextRecurringJobAsync(job, jobRepository);
                }
                else if (job.Status == JobStatus.Failed)
                {
                    await HandleJobFailureAsync(job, jobRepository);
                }

                // Final save; after a retry this writes the Pending state and new schedule that
                // HandleJobFailureAsync set.
                await jobRepository.UpdateJobAsync(job);

                _logger.LogInformation("Scheduled job {JobId} completed with status {Status}", job.Id, job.Status);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error executing scheduled job {JobId}", job.Id);
                // Also reached when rescheduling throws, so a job the orchestrator ran
                // successfully can still end as Failed with the error message.
                job.Status = JobStatus.Failed;
                job.CompletedOnUtc = DateTime.UtcNow;
                job.ErrorMessage = ex.Message;
                await jobRepository.UpdateJobAsync(job);
            }
        }

        private async Task ScheduleNextRecurringJobAsync(OrionJob job, IJobRepository jobRepository)
        {
            try
            {
                var nextRun = CronExpressionParser.GetNextOccurrence(job.CronExpression, DateTime.UtcNow);
                
                // A new job is added only when the next occurrence is strictly after the current
                // time; otherwise the recurrence stops silently.
                if (nextRun > DateTime.UtcNow)
                {
                    // Create next occurrence job
                    var nextJob = new OrionJob
                    {
                        Name = job.Name,
                        Description = job.Description,
                        JobType = job.JobType,
                        Payload = job.Payload,
                        Priority = job.Priority,
                        ScheduledForUtc = nextRun,
                        NextScheduledUtc = nextRun,
                        CronExpression = job.CronExpression,
                        MaxRetries = job.MaxRetries,
                        Status = JobStatus.Pending,
                        OwnerTenantId = job.OwnerTenantId,
                        OwnerApplicationId = job.OwnerApplicationId,
                        Namespace = job.Namespace,
                        CreatedBy = "system",
                        Tags = job.Tags
                    };

                    // Each occurrence is a separate job record with a new Id that copies the
                    // original's settings and has RetryCount at its default, so retries are
                    // counted per occurrence.
                    await jobRepository.AddAsync(nextJob);
                    _logger.LogInformation(
                        "Recurring job {OriginalJobId} rescheduled as {NewJobId} for {NextRun}",
                        job.Id, nextJob.Id, nextRun);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to reschedule recurring job {JobId}", job.Id);
                // Rethrows so the caller marks the current job Failed and records the message.
                throw;
            }
        }

        private async Task HandleJobFailureAsync(OrionJob job, IJobRepository jobRepository)
        {
            // Retries happen while RetryCount is below MaxRetries; with MaxRetries 0 the first
            // failure is final.
            if (job.RetryCount < job.MaxRetries)
            {
                job.RetryCount++;
                // Reschedule with exponential backoff
                var delay = TimeSpan.FromSeconds(Math.Pow(2, job.RetryCount));
                // RetryCount is raised first, so the delay is 2 to the power of the new count: the
                // first retry waits 2 seconds and the third waits 8.
                job.ScheduledForUtc = DateTime.UtcNow.Add(delay);
                // Returning the job to Pending makes later polls pick it up again once its
                // scheduled time comes.
                job.Status = JobStatus.Pending;
                job.NextScheduledUtc = job.ScheduledForUtc;

                await jobRepository.UpdateJobAsync(job);
                
                _logger.LogInformation(
                    "Job {JobId} failed, scheduled retry {RetryCount} for {NextRun}",
                    job.Id, job.RetryCount, job.ScheduledForUtc);
            }
            else
            {
                job.Status = JobStatus.Failed;
                await jobRepository.UpdateJobAsync(job);

                _logger.LogWarning(
                    "Job {JobId} failed permanently after {RetryCount} retries",
                    job.Id, job.RetryCount);
            }
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Scheduled Job Execution Service is stopping");
            
            var slotsTaken = 0;
            // Taking all five slots proves no job is running, because each running job holds one
            // slot until it ends.
            try
            {
                // Shutdown waits at most 30 seconds, or less if the host's own token is cancelled
                // first.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
                
                // Wait for all active executions to complete by taking every slot
                for (; slotsTaken < MaxConcurrentJobs; slotsTaken++)
                    await _executionSemaphore.WaitAsync(linkedCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Reached on either the timeout or host cancellation; jobs still running are not
                // awaited further.
                _logger.LogWarning("Scheduled Job Execution Service shutdown timed out");
            }
            finally
            {
                // Hand the slots back, so the service runs jobs again when it is started again
                if (slotsTaken > 0)
                    _executionSemaphore.Release(slotsTaken);
            }

            await base.StopAsync(cancellationToken);
            _logger.LogInformation("Scheduled Job Execution Service shutdown complete");
        }

        public override void Dispose()
        {
            _executionSemaphore.Dispose();
            base.Dispose();
        }
    }
}
