/*
 * Tests the workflow orchestrator's run-time lifecycle inside a tenant scope: start, state
 * changes, signals, pause and resume, child workflows, cancellation that reaches the child, and
 * cleanup. A second test checks the metrics summary for one completed and one failed workflow.
 * Each test uses its own tenant, and the exact counts in the active list, cleanup and summary rely
 * on that.
 */
using Microsoft.Extensions.DependencyInjection;
using Orion.Common.Workflows.Enums;
using Orion.Services.Interfaces;
using Orion.Services.Telemetry;

namespace Orion.Services.Tests;

[Collection(nameof(OrionCollection))]
public class WorkflowTests
{
    private readonly OrionFixture _fixture;

    public WorkflowTests(OrionFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Cancel_reaches_the_child_and_a_finished_workflow_refuses_state_changes_and_signals()
    {
        using var scope = _fixture.Caller("tenant-workflows", "user-7");
        var workflows = scope.ServiceProvider.GetRequiredService<IWorkflowOrchestrator>();

        var parent = await workflows.CreateWorkflowAsync("Order", new { OrderId = 5 });
        Assert.True(await workflows.StartWorkflowAsync(parent.Id));
        Assert.True(await workflows.UpdateWorkflowStateAsync(parent.Id, "paid"));
        Assert.True(await workflows.SendSignalAsync(parent.Id, "approve", new { By = "ann" }));
        Assert.Equal("approve", Assert.Single(await workflows.GetPendingSignalsAsync(parent.Id)).Name);
        Assert.Equal("paid", await workflows.QueryWorkflowAsync(parent.Id, "state"));
        Assert.True(await workflows.PauseWorkflowAsync(parent.Id));
        // A paused workflow drops out of the active list, and this tenant has no other workflows,
        // so the list is empty.
        Assert.Empty(await workflows.GetActiveWorkflowsAsync());
        Assert.True(await workflows.ResumeWorkflowAsync(parent.Id));

        var child = await workflows.SpawnChildWorkflowAsync(parent.Id, "Shipment");
        Assert.Equal(parent.Id, child!.ParentWorkflowId);
        // Cancelling the parent also cancels the child it spawned.
        Assert.True(await workflows.CancelWorkflowAsync(parent.Id));
        Assert.Equal(WorkflowStatus.Cancelled, (await workflows.GetWorkflowAsync(child.Id))!.Status);

        // A cancelled workflow refuses state changes, signals and pause, each returning false
        // instead of throwing.
        Assert.False(await workflows.UpdateWorkflowStateAsync(parent.Id, "shipped"));
        Assert.False(await workflows.SendSignalAsync(parent.Id, "approve"));
        Assert.False(await workflows.PauseWorkflowAsync(parent.Id));
        // The history holds one entry, the change to paid; the refused change to shipped added
        // nothing.
        Assert.Single((await workflows.GetWorkflowAsync(parent.Id))!.StateHistory);
        // A cutoff one minute ahead covers both the parent and the child, so cleanup removes 2.
        Assert.Equal(2, await workflows.CleanupOldWorkflowsAsync(DateTime.UtcNow.AddMinutes(1)));
    }

    [Fact]
    public async Task Performance_summary_counts_a_completed_and_a_failed_workflow_of_the_tenant()
    {
        using var scope = _fixture.Caller("tenant-metrics");
        var workflows = scope.ServiceProvider.GetRequiredService<IWorkflowOrchestrator>();
        // The window starts one second back so that workflows created just after this line fall
        // inside it.
        var from = DateTime.UtcNow.AddSeconds(-1);

        var done = await workflows.CreateWorkflowAsync("Invoice");
        var broken = await workflows.CreateWorkflowAsync("Invoice");
        await workflows.StartWorkflowAsync(done.Id);
        await workflows.StartWorkflowAsync(broken.Id);
        Assert.True(await workflows.CompleteWorkflowAsync(done.Id, "ok"));
        Assert.True(await workflows.FailWorkflowAsync(broken.Id, "boom"));
        // A failed workflow can't then be completed.
        Assert.False(await workflows.CompleteWorkflowAsync(broken.Id));

        var summary = await scope.ServiceProvider.GetRequiredService<IWorkflowMetricsService>()
            .GetPerformanceSummaryAsync(from, DateTime.UtcNow, "tenant-metrics");
        // Both workflows count toward the tenant's total: one completed and one failed.
        Assert.Equal((2, 1, 1), (summary.TotalWorkflows, summary.CompletedWorkflows, summary.FailedWorkflows));
    }
}
