/*
 * Stored workflow definition and its state-machine parts: states with entry jobs and timeouts,
 * event-labelled transitions, event and job definitions keyed by name, and triggers. A validation
 * result type records errors and warnings.
 */
namespace Orion.Common.Workflows;

/// <summary>
/// A stored workflow definition: its description, its source text and the state machine parsed from it.
/// </summary>
public class WorkflowDefinition : OrionEntity
{
    /// <summary>
    /// A string key kept apart from the inherited DbObjectId Id; IWorkflowDefinitionRepository can
    /// look a definition up by either one.
    /// </summary>
    public string WorkflowDefinitionId { get; set; } = string.Empty;
    public string WorkflowType { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Version { get; set; }
    public string? Definition { get; set; }
    public string? InputSchema { get; set; }
    public string? OutputSchema { get; set; }
    public List<string> Tags { get; set; } = new();
    public Dictionary<string, object> Metadata { get; set; } = new();
    /// <summary>
    /// Both flags default to false, so a new definition is neither latest nor active until
    /// something sets them.
    /// </summary>
    public bool IsLatest { get; set; }
    public bool IsActive { get; set; }
    public string? CreatedBy { get; set; }
    public long UsageCount { get; set; }
    /// <summary>
    /// Empty until set; FinalStates and the dictionaries below likewise start empty rather than
    /// null.
    /// </summary>
    public string InitialState { get; set; } = string.Empty;
    public List<string> FinalStates { get; set; } = new();
    /// <summary>
    /// States, Events and Jobs are keyed by name while each value also has its own Name, and
    /// nothing here keeps the key and Name equal.
    /// </summary>
    public Dictionary<string, WorkflowStateDefinition> States { get; set; } = new();
    public List<WorkflowTransition> Transitions { get; set; } = new();
    public Dictionary<string, WorkflowEventDefinition> Events { get; set; } = new();
    public Dictionary<string, WorkflowJobDefinition> Jobs { get; set; } = new();
    public List<WorkflowTrigger> Triggers { get; set; } = new();
}

public class WorkflowDefinitionCollection : List<WorkflowDefinition>
{
    public int TotalRecordsCount { get; set; }
}

public class WorkflowStateDefinition
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Jobs executed on entering the state, with the priority and retries the state gives them.</summary>
    public List<WorkflowJobDefinition> OnEnter { get; set; } = new();

    /// <summary>How long the state may last, as written (e.g. "24h").</summary>
    public string? Timeout { get; set; }

    /// <summary>
    /// The state named as the target when Timeout runs out. Both are plain strings that nothing
    /// here checks against States.
    /// </summary>
    public string? TimeoutTransitionTo { get; set; }
}

public class WorkflowTransition
{
    /// <summary>
    /// From, To and Event are only names; nothing here checks them against States or Events.
    /// </summary>
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string Event { get; set; } = string.Empty;
    public string? Condition { get; set; }
}

public class WorkflowEventDefinition
{
    public string Name { get; set; } = string.Empty;

    /// <summary>INTERNAL, EXTERNAL or SIGNAL.</summary>
    public string Type { get; set; } = string.Empty;
}

public class WorkflowJobDefinition
{
    public string Name { get; set; } = string.Empty;
    public string? Type { get; set; }
    /// <summary>
    /// Priority, Timeout and Backoff are kept as text, as written in the definition.
    /// </summary>
    public string? Priority { get; set; }
    public string? Timeout { get; set; }
    public int? MaxAttempts { get; set; }
    public string? Backoff { get; set; }
}

/// <summary>
/// Has no members, so each entry in WorkflowDefinition.Triggers carries no data.
/// </summary>
public class WorkflowTrigger
{
}

public class WorkflowValidationResult
{
    /// <summary>
    /// Starts valid with empty lists; the opposite default from ValidationResult.
    /// </summary>
    public bool IsValid { get; set; } = true;
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
