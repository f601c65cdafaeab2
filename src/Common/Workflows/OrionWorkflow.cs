/*
 * Runtime workflow instance model: status and current state, JSON input and output, progress,
 * links to parent and child workflows and to jobs, pending signals and the record of state
 * changes. A list type carries a total count.
 */
using OElite;
using Orion.Common.Workflows.Enums;

namespace Orion.Common.Workflows;

public class OrionWorkflow : OrionEntity
{
    public string? WorkflowId { get; set; }
    public string? WorkflowType { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Definition { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Starts Pending; WorkflowStatus lists every status.
    /// </summary>
    public WorkflowStatus Status { get; set; } = WorkflowStatus.Pending;
    public string? CurrentState { get; set; }

    /// <summary>The workflow's input, as JSON text.</summary>
    public string? Input { get; set; }

    /// <summary>The workflow's output, as JSON text.</summary>
    public string? Output { get; set; }

    public string? ErrorMessage { get; set; }
    /// <summary>
    /// A plain int whose range is not enforced here; ProgressMessage is carried beside it.
    /// </summary>
    public int Progress { get; set; }
    public string? ProgressMessage { get; set; }
    public Dictionary<string, object> Context { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public Dictionary<string, object> Metadata { get; set; } = new();
    /// <summary>
    /// Owning user, in addition to the tenant and application ownership inherited from OrionEntity.
    /// </summary>
    public DbObjectId? OwnerUserId { get; set; }
    public DbObjectId? ParentWorkflowId { get; set; }
    /// <summary>
    /// Holds only the ids, not the child records themselves; ParentWorkflowId is the link in the
    /// other direction.
    /// </summary>
    public List<DbObjectId> ChildWorkflowIds { get; set; } = new();
    public List<DbObjectId> JobIds { get; set; } = new();
    public List<WorkflowSignal> PendingSignals { get; set; } = new();
    /// <summary>
    /// Each entry records a target state. FromState is nullable, so an entry can have no previous
    /// state.
    /// </summary>
    public List<WorkflowStateTransition> StateHistory { get; set; } = new();
    public DateTime? StartedOnUtc { get; set; }
    public DateTime? CompletedOnUtc { get; set; }
}

public class OrionWorkflowCollection : List<OrionWorkflow>
{
    public int TotalRecordsCount { get; set; }
}

public class WorkflowSignal
{
    public string Name { get; set; } = string.Empty;

    /// <summary>The signal's data, as JSON text.</summary>
    public string? Data { get; set; }

    public DateTime SentOnUtc { get; set; }
}

/// <summary>
/// One entry of a workflow's transition history.
/// </summary>
public class WorkflowStateTransition
{
    public string? FromState { get; set; }
    public string ToState { get; set; } = string.Empty;
    public string? TriggeredBy { get; set; }
    public DateTime TransitionedOnUtc { get; set; }
}
