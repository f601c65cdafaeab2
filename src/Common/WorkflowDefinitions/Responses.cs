/*
 * Response shapes for workflow definitions: a flattened copy of a stored WorkflowDefinition, one
 * page of such copies with a derived page count, and a validation outcome.
 */
using Orion.Common.Workflows;

namespace Orion.Common.WorkflowDefinitions.Responses;

public class WorkflowDefinitionResponse
{
    public WorkflowDefinitionResponse(WorkflowDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // The id is kept in string form. InputSchema, OutputSchema, Metadata, Triggers, CreatedBy
        // and Namespace are not copied into the response.
        Id = definition.Id.ToString();
        WorkflowDefinitionId = definition.WorkflowDefinitionId;
        WorkflowType = definition.WorkflowType;
        Name = definition.Name;
        Description = definition.Description;
        Category = definition.Category;
        Version = definition.Version;
        Definition = definition.Definition;
        IsActive = definition.IsActive;
        IsLatest = definition.IsLatest;
        UsageCount = definition.UsageCount;
        // The collections are assigned by reference, not copied. The response shares Tags,
        // FinalStates, States, Transitions, Events and Jobs with the source definition, so a
        // change to one shows in the other.
        Tags = definition.Tags;
        InitialState = definition.InitialState;
        FinalStates = definition.FinalStates;
        States = definition.States;
        Transitions = definition.Transitions;
        Events = definition.Events;
        Jobs = definition.Jobs;
    }

    public string Id { get; set; }
    public string WorkflowDefinitionId { get; set; }
    public string WorkflowType { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Version { get; set; }
    public string? Definition { get; set; }
    public bool IsActive { get; set; }
    public bool IsLatest { get; set; }
    public long UsageCount { get; set; }
    public List<string> Tags { get; set; }
    public string InitialState { get; set; }
    public List<string> FinalStates { get; set; }
    public Dictionary<string, WorkflowStateDefinition> States { get; set; }
    public List<WorkflowTransition> Transitions { get; set; }
    public Dictionary<string, WorkflowEventDefinition> Events { get; set; }
    public Dictionary<string, WorkflowJobDefinition> Jobs { get; set; }
}

public class WorkflowDefinitionListResponse
{
    public WorkflowDefinitionListResponse(List<WorkflowDefinitionResponse> items, int totalCount, int pageNumber, int pageSize)
    {
        // A null list throws, while an empty list is accepted.
        Items = items ?? throw new ArgumentNullException(nameof(items));
        TotalCount = totalCount;
        PageNumber = pageNumber;
        PageSize = pageSize;
    }

    public List<WorkflowDefinitionResponse> Items { get; set; }
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// Rounds up and guards against zero. For example, 101 items at 50 a page gives ceil(2.02) = 3
    /// pages, and a page size of 0 or less gives 0. PageNumber is not checked against the result.
    /// </summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 0;
}

public class ValidationResult
{
    /// <summary>
    /// IsValid defaults to false here, unlike WorkflowValidationResult, where it starts true.
    /// </summary>
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
