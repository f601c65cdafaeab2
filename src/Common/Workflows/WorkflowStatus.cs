/*
 * Workflow lifecycle states; Pending holds the zero value and is also OrionWorkflow's initial
 * status.
 */
namespace Orion.Common.Workflows.Enums;

public enum WorkflowStatus
{
    Pending,
    Running,
    Waiting,
    Paused,
    Completed,
    Failed,
    Cancelled
}
