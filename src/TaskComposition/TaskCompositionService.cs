/*
 * Runs jobs through a job orchestrator in three shapes. A chain starts each job only after the one
 * before it has completed. A group creates and starts all jobs at once and does not wait for them.
 * A chord runs its jobs at once and starts a callback once every one of them has completed. Each
 * job is created under the name of the passed job's runtime type, and the two waiting shapes share
 * CompletesAsync, which polls job status every half second; the returned id comes from a fresh
 * GUID and is only logged, never passed to the orchestrator.
 */
using Microsoft.Extensions.Logging;
using Orion.Common.Jobs;
using Orion.Common.Jobs.Enums;
using Orion.Services.Interfaces;
using OElite;

namespace Orion.Services.TaskComposition;

/// <summary>
/// Service for composing and orchestrating tasks (job chains, groups, chords).
/// </summary>
public class TaskCompositionService : ITaskComposition, IScopedService
{
    private readonly IJobOrchestrator _jobOrchestrator;
    private readonly IWorkflowOrchestrator _workflowOrchestrator;
    private readonly ILogger<TaskCompositionService> _logger;
    /// <summary>
    /// Delay between status reads in CompletesAsync, so a job that ends just after a read is
    /// noticed up to this long later.
    /// </summary>
    private readonly TimeSpan _pollInterval = TimeSpan.FromMilliseconds(500);

    public TaskCompositionService(
        IJobOrchestrator jobOrchestrator,
        IWorkflowOrchestrator workflowOrchestrator,
        ILogger<TaskCompositionService> logger)
    {
        _jobOrchestrator = jobOrchestrator ?? throw new ArgumentNullException(nameof(jobOrchestrator));
        _workflowOrchestrator = workflowOrchestrator ?? throw new ArgumentNullException(nameof(workflowOrchestrator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc/>
    public async Task<string> ExecuteChainAsync(IEnumerable<IJob> jobs, CancellationToken ct = default)
    {
        if (jobs == null || !jobs.Any())
        {
            throw new ArgumentException("Jobs collection cannot be null or empty", nameof(jobs));
        }

        var jobList = jobs.ToList();
        _logger.LogInformation("Creating chain of {Count} jobs", jobList.Count);

        var createdJobs = new List<OrionJob>();
        
        // All jobs are created before any is started, so when a job in the middle does not
        // complete, the jobs after it stay created but are never started.
        foreach (var job in jobList)
        {
            var createdJob = await _jobOrchestrator.CreateJobAsync(job.GetType().Name, job);
            createdJobs.Add(createdJob);
        }

        // Start each job once the one before it has completed
        var chainId = $"chain-{Guid.NewGuid().ToString().Substring(0, 8)}";
        
        // Strictly one at a time: a job that ends in any status but Completed, or that the
        // orchestrator no longer returns, throws and stops the chain, and cancelling ct surfaces
        // from the wait as an exception.
        foreach (var createdJob in createdJobs)
        {
            await _jobOrchestrator.StartJobAsync(createdJob.Id);
            if (!await CompletesAsync(createdJob.Id, ct))
                throw new InvalidOperationException($"Job {createdJob.Id} of chain {chainId} did not complete, so the chain stops");
        }

        _logger.LogInformation("Chain {ChainId} created with {Count} jobs", chainId, jobList.Count);
        
        return chainId;
    }

    /// <inheritdoc/>
    public async Task<string> ExecuteGroupAsync(IEnumerable<IJob> jobs, CancellationToken ct = default)
    {
        if (jobs == null || !jobs.Any())
        {
            throw new ArgumentException("Jobs collection cannot be null or empty", nameof(jobs));
        }

        var jobList = jobs.ToList();
        _logger.LogInformation("Creating group of {Count} parallel jobs", jobList.Count);

        // Create and start all jobs in parallel
        var tasks = jobList.Select(async job =>
        {
            var createdJob = await _jobOrchestrator.CreateJobAsync(job.GetType().Name, job);
            await _jobOrchestrator.StartJobAsync(createdJob.Id);
            return createdJob;
        });

        // Enumerating the lazy Select here runs every create-and-start pair concurrently; the
        // group returns once all jobs have started, not once they finish, and the created jobs are
        // not kept.
        await Task.WhenAll(tasks);
        var groupId = $"group-{Guid.NewGuid().ToString().Substring(0, 8)}";

        _logger.LogInformation("Group {GroupId} created with {Count} parallel jobs", groupId, jobList.Count);
        
        return groupId;
    }

    /// <inheritdoc/>
    public async Task<string> ExecuteChordAsync(
        IEnumerable<IJob> jobs,
        IJob callback,
        CancellationToken ct = default)
    {
        if (jobs == null || !jobs.Any())
        {
            throw new ArgumentException("Jobs collection cannot be null or empty", nameof(jobs));
        }

        if (callback == null)
        {
            throw new ArgumentNullException(nameof(callback));
        }

        var jobList = jobs.ToList();
        _logger.LogInformation("Creating chord with {Count} parallel jobs and callback", jobList.Count);

        // Create and start all parallel jobs
        var parallelTasks = jobList.Select(async job =>
        {
            var createdJob = await _jobOrchestrator.CreateJobAsync(job.GetType().Name, job);
            await _jobOrchestrator.StartJobAsync(createdJob.Id);
            return createdJob;
        });

        // Task.WhenAll returns the created jobs in input order, and they are kept here so their
        // ids can be waited on.
        var parallelJobs = await Task.WhenAll(parallelTasks);

        // The callback follows once every parallel job has completed
        foreach (var parallelJob in parallelJobs)
        {
            // All jobs are already running, so waiting on them in turn ends when the slowest one
            // ends; the first one found not Completed throws, and the callback is then never
            // created.
            if (!await CompletesAsync(parallelJob.Id, ct))
                throw new InvalidOperationException($"Job {parallelJob.Id} of the chord did not complete, so its callback does not run");
        }

        // Create the callback job
        var callbackJob = await _jobOrchestrator.CreateJobAsync(callback.GetType().Name, callback);
        
        // Start the callback
        await _jobOrchestrator.StartJobAsync(callbackJob.Id);

        var chordId = $"chord-{Guid.NewGuid().ToString().Substring(0, 8)}";
        _logger.LogInformation("Chord {ChordId} created with {Count} parallel jobs and callback", chordId, jobList.Count);
        
        return chordId;
    }

    /// <summary>Waits until the job has ended; true when it completed.</summary>
    private async Task<bool> CompletesAsync(DbObjectId jobId, CancellationToken ct)
    {
        while (true)
        {
            var job = await _jobOrchestrator.GetJobAsync(jobId);
            // A missing job gives a null status, which is neither Pending nor Running, so the loop
            // ends and returns false; of the final statuses only Completed returns true.
            if (job?.Status is not (JobStatus.Pending or JobStatus.Running))
                return job?.Status == JobStatus.Completed;
            // Cancelling ct makes this delay throw, so callers see an exception rather than a
            // false result.
            await Task.Delay(_pollInterval, ct);
        }
    }
}
