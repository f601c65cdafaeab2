/*
 * Request bodies for creating, updating, instantiating and querying workflow definitions. The
 * update type makes every member nullable, so null can mark a field that was left out.
 */
namespace Orion.Common.WorkflowDefinitions.Requests;

public class CreateWorkflowDefinitionRequest
{
    public string WorkflowDefinitionId { get; set; } = string.Empty;
    public string WorkflowType { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Version { get; set; }
    public string? Namespace { get; set; }

    /// <summary>The workflow in plain words or in the workflow DSL; parsed when given.</summary>
    public string? HumanDescription { get; set; }

    /// <summary>The workflow's structure as JSON, used when no description is given.</summary>
    public string? Definition { get; set; }

    public string? InputSchema { get; set; }
    public string? OutputSchema { get; set; }
    /// <summary>
    /// Start as empty collections rather than null when nothing assigns them.
    /// </summary>
    public List<string> Tags { get; set; } = new();
    public Dictionary<string, object> Metadata { get; set; } = new();
}

public class UpdateWorkflowDefinitionRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Definition { get; set; }
    public string? InputSchema { get; set; }
    public string? OutputSchema { get; set; }
    /// <summary>
    /// A nullable bool: null leaves activation unspecified, unlike the plain bool on the stored
    /// definition.
    /// </summary>
    public bool? IsActive { get; set; }
    public List<string>? Tags { get; set; }
    public Dictionary<string, object>? Metadata { get; set; }
}

public class InstantiateWorkflowRequest
{
    public string? Name { get; set; }
    public string? Input { get; set; }
    /// <summary>
    /// Free-form key-value context handed to the new instance; it is nullable here, unlike the
    /// empty-by-default Context on OrionWorkflow.
    /// </summary>
    public Dictionary<string, object>? Context { get; set; }
    public List<string>? Tags { get; set; }
    public Dictionary<string, object>? Metadata { get; set; }
}

public class WorkflowDefinitionQuery
{
    public string? WorkflowType { get; set; }
    public string? Category { get; set; }
    public string? SearchTerm { get; set; }
    public string? Tag { get; set; }
    public bool? IsActive { get; set; }
    public string? Namespace { get; set; }
    /// <summary>
    /// By default page 1 of 50 items. WorkflowDefinitionListResponse works out TotalPages from the
    /// same page size.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}
