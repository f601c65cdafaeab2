/*
 * Checks the job orchestrator and task composition through per-tenant scopes from the fixture. It
 * covers chains, groups and chords, a single job's lifecycle, tenant isolation of jobs and
 * workflows, and the hosted scheduler that runs due jobs from the repository. Jobs made through
 * scoped services belong to that scope's tenant, and listings return only that tenant's jobs,
 * which is why each composition gets a fresh tenant. Composition calls return a task that the test
 * holds while it drives the jobs' states by hand, and awaits afterwards.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using OElite;
using Orion.Common.Jobs;
using Orion.Common.Jobs.Enums;
using Orion.Data.Interfaces;
using Orion.Services.Interfaces;
using Orion.Services.Jobs;

namespace Orion.Services.Tests;

[Collection(nameof(OrionCollection))]
public class JobTests
{
    private readonly OrionFixture _fixture;

    public JobTests(OrionFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// The job's property is serialised into the stored payload, and the job's JobType is its class
    /// name.
    /// </summary>
    private class SendEmail : IJob
    {
        public string To { get; set; } = "a@example.com";
    }

    private class Summarise : IJob
    {
    }

    [Fact]
    public async Task Chain_runs_its_jobs_one_after_another_group_starts_all_and_chord_calls_back_once_the_group_completed()
    {
        // Each composition gets its own tenant, so GetJobsAsync sees only that composition's jobs.
        IServiceScope Caller() => _fixture.Caller("tenant-compose-" + Guid.NewGuid().ToString("N"));
        // Polls every 100 ms, at most 50 times (about 5 s), until exactly the given number of jobs
        // are running. It then returns the list whether or not that count was reached.
        async Task<List<OrionJob>> Jobs(IJobOrchestrator jobs, int running)
        {
            for (var i = 0; i < 50 && (await jobs.GetJobsAsync()).Count(j => j.Status == JobStatus.Running) != running; i++)
                await Task.Delay(100);
            return (await jobs.GetJobsAsync()).ToList();
        }

        using var chainScope = Caller();
        var jobs = chainScope.ServiceProvider.GetRequiredService<IJobOrchestrator>();
        // The chain's task is not awaited here; it stays open while the test completes and fails
        // the chain's jobs.
        var chain = chainScope.ServiceProvider.GetRequiredService<ITaskComposition>().ExecuteChainAsync(new IJob[] { new SendEmail(), new Summarise() });
        var started = await Jobs(jobs, 1);
        var (email, summary) = (started.Single(j => j.JobType == nameof(SendEmail)), started.Single(j => j.JobType == nameof(Summarise)));
        // Only the first job of a chain runs, while the second waits as pending.
        Assert.Equal((JobStatus.Running, JobStatus.Pending), (email.Status, summary.Status));
        Assert.Contains("a@example.com", email.Payload);
        // Completing the first job lets the chain start the second.
        Assert.True(await jobs.CompleteJobAsync(email.Id));
        Assert.Equal(JobStatus.Running, (await Jobs(jobs, 1)).Single(j => j.Id == summary.Id).Status);
        Assert.True(await jobs.FailJobAsync(summary.Id, "no data"));
        // A failed job makes the whole chain fail with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => chain);

        using var groupScope = Caller();
        // The group's task finishes once all its jobs have started, not once they complete.
        await groupScope.ServiceProvider.GetRequiredService<ITaskComposition>().ExecuteGroupAsync(new IJob[] { new SendEmail(), new Summarise() });
        Assert.All(await groupScope.ServiceProvider.GetRequiredService<IJobOrchestrator>().GetJobsAsync(), j => Assert.Equal(JobStatus.Running, j.Status));

        using var chordScope = Caller();
        jobs = chordScope.ServiceProvider.GetRequiredService<IJobOrchestrator>();
        var chord = chordScope.ServiceProvider.GetRequiredService<ITaskComposition>().ExecuteChordAsync(new IJob[] { new SendEmail(), new SendEmail() }, new Summarise());
        var group = await Jobs(jobs, 2);
        // Only the two group jobs exist at this point, because the callback has not been created
        // yet.
        Assert.Equal(2, group.Count);
        foreach (var job in group)
            Assert.True(await jobs.CompleteJobAsync(job.Id));
        // After both group jobs are complete, the chord finishes and its callback is running.
        await chord;
        Assert.Equal(JobStatus.Running, Assert.Single(await jobs.GetJobsAsync(), j => j.JobType == nameof(Summarise)).Status);

        // An empty chain is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => chainScope.ServiceProvider.GetRequiredService<ITaskComposition>().ExecuteChainAsync(Array.Empty<IJob>()));
    }

    [Fact]
    public async Task Job_lifecycle_refuses_to_start_a_cancelled_job_and_retries_a_failed_one()
    {
        using var scope = _fixture.Caller("tenant-jobs");
        var jobs = scope.ServiceProvider.GetRequiredService<IJobOrchestrator>();

        var cancelled = await jobs.CreateJobAsync("Export");
        Assert.True(await jobs.CancelJobAsync(cancelled.Id));
        // A cancelled job cannot be started, and an unknown id also gives false rather than
        // throwing.
        Assert.False(await jobs.StartJobAsync(cancelled.Id));
        Assert.False(await jobs.StartJobAsync(DbObjectId.NewId()));

        var failing = await jobs.CreateJobAsync("Import", null, JobPriority.High);
        // Retry is refused for a job that is still pending and has never failed.
        Assert.False(await jobs.RetryJobAsync(failing.Id));
        Assert.True(await jobs.StartJobAsync(failing.Id));
        Assert.True(await jobs.FailJobAsync(failing.Id, "disk full"));
        Assert.Equal("disk full", (await jobs.GetJobAsync(failing.Id))!.ErrorMessage);
        // Retry puts the failed job back to pending and counts the attempt.
        Assert.True(await jobs.RetryJobAsync(failing.Id));
        var retried = await jobs.GetJobAsync(failing.Id);
        Assert.Equal((JobStatus.Pending, 1), (retried!.Status, retried.RetryCount));
        Assert.Contains(await jobs.GetPendingJobsAsync(), j => j.Id == failing.Id);

        // A job can be completed straight from pending; its result is stored and read back as
        // int[].
        Assert.True(await jobs.CompleteJobAsync(failing.Id, new[] { 1, 2 }));
        Assert.Equal(new[] { 1, 2 }, await jobs.GetJobResultAsync<int[]>(failing.Id));
        // A completed job can no longer be failed.
        Assert.False(await jobs.FailJobAsync(failing.Id, "too late"));
    }

    [Fact]
    public async Task By_id_calls_of_another_tenant_find_neither_job_nor_workflow_and_change_nothing()
    {
        using var a = _fixture.Caller("tenant-own-a");
        using var b = _fixture.Caller("tenant-own-b");
        var (jobsA, jobsB) = (a.ServiceProvider.GetRequiredService<IJobOrchestrator>(), b.ServiceProvider.GetRequiredService<IJobOrchestrator>());
        var (flowsA, flowsB) = (a.ServiceProvider.GetRequiredService<IWorkflowOrchestrator>(), b.ServiceProvider.GetRequiredService<IWorkflowOrchestrator>());
        var job = await jobsA.CreateJobAsync("Export");
        var workflow = await flowsA.CreateWorkflowAsync("Order");
        Assert.True(await jobsA.CompleteJobAsync(job.Id, 42));

        // Tenant B sees no job of A: the lookup returns null, reading the result gives the type's
        // default of 0, and cancel reports false.
        Assert.Null(await jobsB.GetJobAsync(job.Id));
        Assert.Equal(0, await jobsB.GetJobResultAsync<int>(job.Id));
        Assert.False(await jobsB.CancelJobAsync((await jobsA.CreateJobAsync("Import")).Id));
        // Setting the owner to B on A's copy and saving reports success. Yet B still cannot see,
        // start or cancel the workflow, while A still can, so the stored workflow remains A's.
        workflow.OwnerTenantId = "tenant-own-b";
        Assert.True(await flowsA.UpdateWorkflowAsync(workflow));
        Assert.Null(await flowsB.GetWorkflowAsync(workflow.Id));
        Assert.False(await flowsB.StartWorkflowAsync(workflow.Id));
        Assert.False(await flowsB.CancelWorkflowAsync(workflow.Id));

        // Nothing B tried changed A's data: the result is still 42, and the Import job is still
        // A's one pending job.
        Assert.Equal(42, await jobsA.GetJobResultAsync<int>(job.Id));
        Assert.Equal(JobStatus.Pending, Assert.Single(await jobsA.GetPendingJobsAsync()).Status);
        Assert.True(await flowsA.StartWorkflowAsync(workflow.Id));
        Assert.True(await flowsA.CancelWorkflowAsync(workflow.Id));
    }

    [Fact]
    public async Task Hosted_scheduler_runs_a_due_recurring_job_reschedules_it_and_leaves_a_later_job_alone()
    {
        // Jobs go straight into the repository, with no caller scope, and each names its own
        // tenant.
        var repository = _fixture.Services.GetRequiredService<IJobRepository>();
        // This job was due a minute ago and recurs once a year.
        var due = await repository.AddAsync(new OrionJob
        {
            Name = "yearly-report", JobType = "Report", CronExpression = "0 0 1 1 *",
            ScheduledForUtc = DateTime.UtcNow.AddMinutes(-1), OwnerTenantId = "tenant-scheduler"
        });
        // This job is an hour away and has no cron expression, so the scheduler must leave it
        // pending.
        var later = await repository.AddAsync(new OrionJob
        {
            Name = "later", JobType = "Report", ScheduledForUtc = DateTime.UtcNow.AddHours(1), OwnerTenantId = "tenant-scheduler"
        });

        // The scheduler registered as a hosted service is started by hand. The test polls for up
        // to 10 s (100 × 100 ms) for the due job to complete, then stops the scheduler.
        var scheduler = _fixture.Services.GetServices<IHostedService>().OfType<ScheduledJobExecutionService>().Single();
        await scheduler.StartAsync(CancellationToken.None);
        for (var i = 0; i < 100 && (await repository.GetByIdAsync(due.Id))!.Status != JobStatus.Completed; i++)
            await Task.Delay(100);
        await scheduler.StopAsync(CancellationToken.None);

        Assert.Equal(JobStatus.Completed, (await repository.GetByIdAsync(due.Id))!.Status);
        Assert.Equal(JobStatus.Pending, (await repository.GetByIdAsync(later.Id))!.Status);
        // Running the recurring job adds a new pending job of the same name for its next
        // occurrence.
        var next = (await repository.QueryJobsAsync(new JobQuery { TenantId = "tenant-scheduler", Status = JobStatus.Pending }))
            .Single(j => j.Name == "yearly-report");
        // Comparing with the next occurrence computed from now holds because a once-a-year
        // schedule gives the same next time from both moments.
        Assert.Equal(CronExpressionParser.GetNextOccurrence("0 0 1 1 *", DateTime.UtcNow), next.ScheduledForUtc);
    }
}
