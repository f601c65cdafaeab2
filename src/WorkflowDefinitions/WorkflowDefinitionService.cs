/*
 * Manages tenant-scoped workflow definitions. It creates them from either a human-language
 * description (through the parser) or raw JSON, and it updates, soft-deletes, reads, lists,
 * validates and duplicates them. It also turns a definition into a workflow through the
 * orchestrator. Every method that loads a definition by database id compares OwnerTenantId with
 * the caller's tenant and throws UnauthorizedAccessException on a mismatch. Raw JSON passes
 * through PopulateStructuredFieldsFromDefinition, which fills the state-machine fields that
 * validation, duplication and instantiation read. The service keeps no mutable state of its own:
 * each method loads an entity from the repository, changes it and writes it back.
 */
using Microsoft.Extensions.Logging;
using Orion.Data.Interfaces;
using Orion.Services.Interfaces;
using Orion.Common.WorkflowDefinitions.Requests;
using Orion.Common.WorkflowDefinitions.Responses;
using Orion.Common.Workflows;
using OElite;
using System.Text.Json;

namespace Orion.Services.WorkflowDefinitions;

/// <summary>
/// Service for managing workflow definitions
/// </summary>
public class WorkflowDefinitionService : IWorkflowDefinitionService, IOEliteService, ISingletonService
{
    /// <summary>
    /// Repository for loading and saving definitions and for bumping their usage count; every
    /// public method goes through it.
    /// </summary>
    private readonly IWorkflowDefinitionRepository _repository;
    /// <summary>
    /// Used only by CreateDefinitionAsync, when a human-language description is supplied.
    /// </summary>
    private readonly IWorkflowParserService _workflowParser;
    /// <summary>
    /// Used only by InstantiateWorkflowAsync, to obtain a workflow Id and to hand over the built
    /// workflow.
    /// </summary>
    private readonly IWorkflowOrchestrator _workflowOrchestrator;
    /// <summary>
    /// Supplies the current application id, and the namespace used when a create request gives
    /// none.
    /// </summary>
    private readonly Orion.Common.Interfaces.IApplicationContext _applicationContext;
    private readonly ILogger<WorkflowDefinitionService> _logger;

    /// <summary>
    /// All five dependencies are required; a null one fails construction at once with an
    /// ArgumentNullException naming it.
    /// </summary>
    public WorkflowDefinitionService(
        IWorkflowDefinitionRepository repository,
        IWorkflowParserService workflowParser,
        IWorkflowOrchestrator workflowOrchestrator,
        Orion.Common.Interfaces.IApplicationContext applicationContext,
        ILogger<WorkflowDefinitionService> logger)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _workflowParser = workflowParser ?? throw new ArgumentNullException(nameof(workflowParser));
        _workflowOrchestrator = workflowOrchestrator ?? throw new ArgumentNullException(nameof(workflowOrchestrator));
        _applicationContext = applicationContext ?? throw new ArgumentNullException(nameof(applicationContext));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Rejects a WorkflowDefinitionId the repository already returns for this tenant, then builds a
    /// new entity marked active and latest. It fills that entity's definition from the parser or
    /// from raw JSON and saves it. Nothing is written when any check or parse fails, because
    /// AddAsync is the last step.
    /// </summary>
    public async Task<WorkflowDefinitionResponse> CreateDefinitionAsync(
        CreateWorkflowDefinitionRequest request,
        Orion.Common.Interfaces.ITenantContext tenantContext,
        Orion.Common.Interfaces.IUserContext userContext)
    {
        _logger.LogInformation(
            "Creating workflow definition {DefinitionId} for tenant {TenantId}",
            request.WorkflowDefinitionId,
            tenantContext.CurrentTenantId);

        // Check if definition already exists
        var existing = await _repository.GetByWorkflowDefinitionIdAsync(
            request.WorkflowDefinitionId,
            tenantContext);

        // The duplicate-ID check runs before any parsing, so a taken ID fails without a call to
        // the parser.
        if (existing != null)
        {
            throw new InvalidOperationException(
                $"Workflow definition with ID '{request.WorkflowDefinitionId}' already exists");
        }

        // Create workflow definition entity
        var workflowDefinition = new WorkflowDefinition
        {
            Id = OElite.DbObjectId.NewId(),
            WorkflowDefinitionId = request.WorkflowDefinitionId,
            WorkflowType = request.WorkflowType,
            Name = request.Name,
            Description = request.Description,
            Category = request.Category,
            Version = request.Version,
            InputSchema = request.InputSchema,
            OutputSchema = request.OutputSchema,
            Tags = request.Tags,
            Metadata = request.Metadata,
            IsLatest = true,
            IsActive = true,
            CreatedBy = userContext.CurrentUserId?.ToString(),
            OwnerTenantId = tenantContext.CurrentTenantId,
            OwnerApplicationId = _applicationContext.CurrentApplicationId,
            Namespace = request.Namespace ?? _applicationContext.CurrentNamespace,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };

        // If human description is provided, parse it
        if (!string.IsNullOrWhiteSpace(request.HumanDescription))
        {
            // HumanDescription wins when both it and Definition are given; the raw Definition is
            // then ignored.
            _logger.LogInformation("Parsing human language workflow description");

            // Parse human language to structured definition
            var parseResult = await _workflowParser.ParseWorkflowAsync(
                request.HumanDescription,
                tenantContext);

            // Either condition counts as failure; a null ErrorMessage just leaves the exception
            // message ending after the colon.
            if (!parseResult.Success || parseResult.Definition == null)
            {
                throw new InvalidOperationException(
                    $"Failed to parse workflow description: {parseResult.ErrorMessage}");
            }

            // Store the parsed definition
            workflowDefinition.Definition = Newtonsoft.Json.JsonConvert.SerializeObject(parseResult.Definition);
            // The structured fields are copied straight from the parse result rather than re-read
            // from the stored string, which here holds the Newtonsoft serialization of the parsed
            // object.
            workflowDefinition.InitialState = parseResult.Definition.InitialState;
            workflowDefinition.FinalStates = parseResult.Definition.FinalStates;
            workflowDefinition.States = parseResult.Definition.States;
            workflowDefinition.Transitions = parseResult.Definition.Transitions;
            workflowDefinition.Events = parseResult.Definition.Events;
            workflowDefinition.Jobs = parseResult.Definition.Jobs;
            workflowDefinition.Triggers = parseResult.Definition.Triggers;
        }
        else if (!string.IsNullOrWhiteSpace(request.Definition))
        {
            // Use provided definition directly
            workflowDefinition.Definition = request.Definition;
            // Throws ArgumentException for malformed JSON, which aborts creation before AddAsync;
            // JSON that is the literal null leaves the structured fields unset by this method.
            PopulateStructuredFieldsFromDefinition(workflowDefinition);
        }
        else
        {
            // Reached when both inputs are null, empty or whitespace.
            throw new ArgumentException("Either HumanDescription or Definition must be provided");
        }

        // Save to database
        var created = await _repository.AddAsync(workflowDefinition);

        _logger.LogInformation(
            "Workflow definition {DefinitionId} created successfully with ID {Id}",
            created.WorkflowDefinitionId,
            created.Id);

        // The response wraps the entity returned by AddAsync, not the local object built above.
        return new WorkflowDefinitionResponse(created);
    }

    /// <summary>
    /// Applies a partial update: each request field changes the entity only when supplied, and then
    /// the whole entity is written back. WorkflowType, Version, Namespace and WorkflowDefinitionId
    /// cannot be changed here.
    /// </summary>
    public async Task<WorkflowDefinitionResponse> UpdateDefinitionAsync(
        DbObjectId id,
        UpdateWorkflowDefinitionRequest request,
        Orion.Common.Interfaces.ITenantContext tenantContext)
    {
        _logger.LogInformation(
            "Updating workflow definition {Id} for tenant {TenantId}",
            id,
            tenantContext.CurrentTenantId);

        var workflowDefinition = await _repository.GetByIdAsync(id);

        if (workflowDefinition == null)
        {
            // A missing ID throws here, whereas DeleteDefinitionAsync returns false and
            // GetDefinitionAsync returns null in the same case.
            throw new KeyNotFoundException($"Workflow definition {id} not found");
        }

        // Verify tenant access
        if (workflowDefinition.OwnerTenantId != tenantContext.CurrentTenantId)
        {
            throw new UnauthorizedAccessException("Access denied to workflow definition");
        }

        // Update fields
        if (!string.IsNullOrWhiteSpace(request.Name))
            workflowDefinition.Name = request.Name;

        // Name ignores blank input, but these fields use only a null check, so an empty string
        // clears Description or Category.
        if (request.Description != null)
            workflowDefinition.Description = request.Description;

        if (request.Category != null)
            workflowDefinition.Category = request.Category;

        // A new Definition string also replaces the structured state-machine fields. Invalid JSON
        // throws before UpdateAsync, which leaves the stored record untouched.
        if (request.Definition != null)
        {
            // Store as JSON string in Definition field
            workflowDefinition.Definition = request.Definition;
            PopulateStructuredFieldsFromDefinition(workflowDefinition);
        }

        if (request.InputSchema != null)
            workflowDefinition.InputSchema = request.InputSchema;

        if (request.OutputSchema != null)
            workflowDefinition.OutputSchema = request.OutputSchema;

        // Nullable, so omitting IsActive keeps the current flag; setting it true reactivates a
        // soft-deleted definition.
        if (request.IsActive.HasValue)
            workflowDefinition.IsActive = request.IsActive.Value;

        if (request.Tags != null)
            workflowDefinition.Tags = request.Tags;

        if (request.Metadata != null)
            workflowDefinition.Metadata = request.Metadata;

        // There is a single write after all changes, so a failure in
        // PopulateStructuredFieldsFromDefinition above also discards the other field updates.
        var updated = await _repository.UpdateAsync(workflowDefinition);

        _logger.LogInformation("Workflow definition {Id} updated successfully", id);

        return new WorkflowDefinitionResponse(updated);
    }

    /// <summary>
    /// Returns false only when the ID does not exist; a definition that is already inactive is
    /// written again and still returns true.
    /// </summary>
    public async Task<bool> DeleteDefinitionAsync(
        DbObjectId id,
        Orion.Common.Interfaces.ITenantContext tenantContext)
    {
        _logger.LogInformation(
            "Deleting workflow definition {Id} for tenant {TenantId}",
            id,
            tenantContext.CurrentTenantId);

        var workflowDefinition = await _repository.GetByIdAsync(id);

        if (workflowDefinition == null)
        {
            return false;
        }

        // Verify tenant access
        if (workflowDefinition.OwnerTenantId != tenantContext.CurrentTenantId)
        {
            throw new UnauthorizedAccessException("Access denied to workflow definition");
        }

        // Soft delete - just mark as inactive
        workflowDefinition.IsActive = false;
        // The record stays in the repository; InstantiateWorkflowAsync refuses it afterwards
        // because it checks IsActive.
        await _repository.UpdateAsync(workflowDefinition);

        _logger.LogInformation("Workflow definition {Id} marked as inactive", id);

        return true;
    }

    /// <summary>
    /// Null means not found, while a definition owned by another tenant throws, so callers can tell
    /// the two apart. Inactive definitions are still returned.
    /// </summary>
    public async Task<WorkflowDefinitionResponse?> GetDefinitionAsync(
        DbObjectId id,
        Orion.Common.Interfaces.ITenantContext tenantContext)
    {
        var workflowDefinition = await _repository.GetByIdAsync(id);

        if (workflowDefinition == null)
        {
            return null;
        }

        // Verify tenant access
        if (workflowDefinition.OwnerTenantId != tenantContext.CurrentTenantId)
        {
            throw new UnauthorizedAccessException("Access denied to workflow definition");
        }

        return new WorkflowDefinitionResponse(workflowDefinition);
    }

    public async Task<WorkflowDefinitionResponse?> GetDefinitionByIdAsync(
        string definitionId,
        Orion.Common.Interfaces.ITenantContext tenantContext)
    {
        // Looks up by the caller-facing WorkflowDefinitionId string and passes the tenant context
        // to the repository instead of comparing OwnerTenantId here.
        var workflowDefinition = await _repository.GetByWorkflowDefinitionIdAsync(
            definitionId,
            tenantContext);

        if (workflowDefinition == null)
        {
            return null;
        }

        // Repository already filters by tenant, so no additional check needed
        return new WorkflowDefinitionResponse(workflowDefinition);
    }

    /// <summary>
    /// Normalizes paging on the passed query object itself, runs one filtered repository query, and
    /// wraps the page together with the total record count.
    /// </summary>
    public async Task<WorkflowDefinitionListResponse> ListDefinitionsAsync(
        WorkflowDefinitionQuery query,
        Orion.Common.Interfaces.ITenantContext tenantContext)
    {
        _logger.LogInformation(
            "Listing workflow definitions for tenant {TenantId} with query filters",
            tenantContext.CurrentTenantId);

        // Set defaults
        if (query.PageNumber < 1)
            query.PageNumber = 1;

        // Out-of-range sizes fall back to 50 rather than being clamped: 0 becomes 50, and 150 also
        // becomes 50, not 100.
        if (query.PageSize < 1 || query.PageSize > 100)
            query.PageSize = 50;

        // Query with filters
        var result = await _repository.QueryAsync(
            workflowType: query.WorkflowType,
            category: query.Category,
            searchTerm: query.SearchTerm,
            tag: query.Tag,
            isActive: query.IsActive,
            workflowNamespace: query.Namespace,
            tenantContext: tenantContext,
            pageNumber: query.PageNumber,
            pageSize: query.PageSize);

        // Each entity on the page becomes one response; the count logged below is the size of this
        // page, not the total.
        var responses = result.ToList()
            .Select(d => new WorkflowDefinitionResponse(d))
            .ToList();

        var response = new WorkflowDefinitionListResponse(
            responses,
            result.TotalRecordsCount,
            query.PageNumber,
            query.PageSize);

        // TotalPages is read from the response object built above, after the total count and page
        // size have been passed to it.
        _logger.LogInformation(
            "Found {Count} workflow definitions (page {Page} of {TotalPages})",
            responses.Count,
            query.PageNumber,
            response.TotalPages);

        return response;
    }

    /// <summary>
    /// Checks existence, tenant and the active flag before touching the orchestrator, then builds a
    /// workflow that starts in the definition's InitialState and hands it over. Order matters:
    /// CreateWorkflowAsync supplies only the Id, UpdateWorkflowAsync then sends the full object,
    /// and the usage count is bumped only after that call succeeds.
    /// </summary>
    public async Task<Common.Workflows.OrionWorkflow> InstantiateWorkflowAsync(
        DbObjectId definitionId,
        InstantiateWorkflowRequest request,
        Orion.Common.Interfaces.ITenantContext tenantContext,
        Orion.Common.Interfaces.IUserContext userContext)
    {
        _logger.LogInformation(
            "Instantiating workflow from definition {DefinitionId}",
            definitionId);

        // Get definition
        var definition = await _repository.GetByIdAsync(definitionId);

        if (definition == null)
        {
            throw new KeyNotFoundException($"Workflow definition {definitionId} not found");
        }

        // Verify tenant access
        if (definition.OwnerTenantId != tenantContext.CurrentTenantId)
        {
            throw new UnauthorizedAccessException("Access denied to workflow definition");
        }

        // Verify definition is active
        if (!definition.IsActive)
        {
            // Soft-deleted definitions stop here, before the orchestrator is called.
            throw new InvalidOperationException($"Workflow definition {definitionId} is not active");
        }

        // Create workflow instance from definition, stored through the orchestrator
        var workflow = new OrionWorkflow
        {
            Id = (await _workflowOrchestrator.CreateWorkflowAsync(definition.WorkflowType)).Id,
            WorkflowId = $"wf-{Guid.NewGuid():N}",
            WorkflowType = definition.WorkflowType,
            Name = request.Name ?? definition.Name,
            Description = definition.Description,
            Definition = definition.Definition,
            Version = definition.Version,
            CurrentState = definition.InitialState,
            Input = request.Input,
            Context = request.Context ?? new Dictionary<string, object>(),
            Tags = request.Tags ?? definition.Tags,
            Metadata = request.Metadata ?? definition.Metadata,
            OwnerTenantId = tenantContext.CurrentTenantId,
            OwnerApplicationId = _applicationContext.CurrentApplicationId,
            Namespace = definition.Namespace,
            OwnerUserId = userContext.CurrentUserId,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };
        // The object returned by CreateWorkflowAsync is dropped after its Id is read, so this call
        // is what hands the definition-derived fields to the orchestrator. Request Tags and
        // Metadata override the definition's when they are non-null; otherwise the definition's
        // collections are assigned by reference, not copied.
        await _workflowOrchestrator.UpdateWorkflowAsync(workflow);

        // Increment usage count
        await _repository.IncrementUsageCountAsync(definitionId);

        _logger.LogInformation(
            "Workflow {WorkflowId} instantiated from definition {DefinitionId}",
            workflow.WorkflowId,
            definitionId);

        return workflow;
    }

    /// <summary>
    /// Checks only the stored entity fields, not the JSON text. A blank WorkflowType, Name or
    /// InitialState, or an empty States map, is an error that sets IsValid false, while missing
    /// final states is only a warning. Example: a blank Name with no States gives two errors and
    /// IsValid false, while a definition missing only FinalStates stays valid with one warning.
    /// </summary>
    public async Task<ValidationResult> ValidateDefinitionAsync(
        DbObjectId id,
        Orion.Common.Interfaces.ITenantContext tenantContext)
    {
        _logger.LogInformation("Validating workflow definition {Id}", id);

        var definition = await _repository.GetByIdAsync(id);

        if (definition == null)
        {
            throw new KeyNotFoundException($"Workflow definition {id} not found");
        }

        // Verify tenant access
        if (definition.OwnerTenantId != tenantContext.CurrentTenantId)
        {
            throw new UnauthorizedAccessException("Access denied to workflow definition");
        }

        // Starts valid; each failed rule below flips the flag, and nothing flips it back.
        var result = new ValidationResult { IsValid = true };

        // Validate definition structure
        if (string.IsNullOrWhiteSpace(definition.WorkflowType))
        {
            result.Errors.Add("WorkflowType is required");
            result.IsValid = false;
        }

        if (string.IsNullOrWhiteSpace(definition.Name))
        {
            result.Errors.Add("Name is required");
            result.IsValid = false;
        }

        if (string.IsNullOrWhiteSpace(definition.InitialState))
        {
            result.Errors.Add("InitialState is required");
            result.IsValid = false;
        }

        if (definition.FinalStates == null || definition.FinalStates.Count == 0)
        {
            result.Warnings.Add("No final states defined");
        }

        if (definition.States == null || definition.States.Count == 0)
        {
            result.Errors.Add("At least one state must be defined");
            result.IsValid = false;
        }

        _logger.LogInformation(
            "Workflow definition {Id} validation completed: {IsValid}",
            id,
            result.IsValid);

        return result;
    }

    /// <summary>
    /// Copies a definition into a new record whose ID and name carry the version suffix. For
    /// example, source "order-flow" named "Orders" with newVersion "2" becomes "order-flow-v2"
    /// named "Orders (v2)". Unlike create, no existing-ID check runs before AddAsync.
    /// </summary>
    public async Task<WorkflowDefinitionResponse> DuplicateDefinitionAsync(
        DbObjectId id,
        string newVersion,
        Orion.Common.Interfaces.ITenantContext tenantContext,
        Orion.Common.Interfaces.IUserContext userContext)
    {
        _logger.LogInformation(
            "Duplicating workflow definition {Id} with new version {Version}",
            id,
            newVersion);

        var source = await _repository.GetByIdAsync(id);

        if (source == null)
        {
            throw new KeyNotFoundException($"Workflow definition {id} not found");
        }

        // Verify tenant access
        if (source.OwnerTenantId != tenantContext.CurrentTenantId)
        {
            // The copy is owned by the caller's tenant and current application and has IsLatest
            // set false; the source record itself is not modified.
            throw new UnauthorizedAccessException("Access denied to workflow definition");
        }

        // Create a new definition as a copy of the original
        var newDefinition = new WorkflowDefinition
        {
            Id = OElite.DbObjectId.NewId(),
            WorkflowDefinitionId = source.WorkflowDefinitionId + "-v" + newVersion,
            WorkflowType = source.WorkflowType,
            Name = source.Name + " (v" + newVersion + ")",
            Description = source.Description,
            Category = source.Category,
            Version = newVersion,
            Definition = source.Definition,
            InputSchema = source.InputSchema,
            OutputSchema = source.OutputSchema,
            Tags = new List<string>(source.Tags),
            Metadata = new Dictionary<string, object>(source.Metadata),
            IsLatest = false,
            IsActive = true,
            CreatedBy = userContext.CurrentUserId?.ToString(),
            OwnerTenantId = tenantContext.CurrentTenantId,
            OwnerApplicationId = _applicationContext.CurrentApplicationId,
            Namespace = source.Namespace,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow,
            // Copy parsed state machine structure from source
            InitialState = source.InitialState,
            FinalStates = new List<string>(source.FinalStates),
            States = new Dictionary<string, WorkflowStateDefinition>(source.States),
            Transitions = new List<WorkflowTransition>(source.Transitions),
            Events = new Dictionary<string, WorkflowEventDefinition>(source.Events),
            Jobs = new Dictionary<string, WorkflowJobDefinition>(source.Jobs),
            Triggers = new List<WorkflowTrigger>(source.Triggers)
        };

        // The collections in the initializer are new containers holding the same element objects.
        // Their copy constructors throw ArgumentNullException if any source collection is null, so
        // the source must have all of them set.
        var created = await _repository.AddAsync(newDefinition);

        _logger.LogInformation(
            "Workflow definition duplicated: {OriginalId} -> {NewId}",
            id,
            created.Id);

        return new WorkflowDefinitionResponse(created);
    }

    /// <summary>
    /// Fills the entity's state-machine fields from its Definition JSON, matching property names
    /// case-insensitively. Blank text or a literal JSON null leaves the fields untouched. Any
    /// property absent from the JSON becomes an empty string or empty collection, so after a
    /// successful parse none of these fields is null.
    /// </summary>
    private void PopulateStructuredFieldsFromDefinition(WorkflowDefinition definition)
    {
        if (string.IsNullOrWhiteSpace(definition.Definition))
        {
            return;
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<WorkflowDefinitionJson>(
                definition.Definition,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // Reached when the JSON text is the literal null.
            if (parsed == null)
            {
                _logger.LogWarning("Failed to parse workflow definition JSON for {WorkflowDefinitionId}", definition.WorkflowDefinitionId);
                return;
            }

            // Each property replaces the old value, so repopulating on update drops any states,
            // jobs or triggers the new JSON no longer lists.
            definition.InitialState = parsed.InitialState ?? string.Empty;
            definition.FinalStates = parsed.FinalStates ?? new List<string>();
            definition.States = parsed.States ?? new Dictionary<string, WorkflowStateDefinition>();
            definition.Transitions = parsed.Transitions ?? new List<WorkflowTransition>();
            definition.Events = parsed.Events ?? new Dictionary<string, WorkflowEventDefinition>();
            definition.Jobs = parsed.Jobs ?? new Dictionary<string, WorkflowJobDefinition>();
            definition.Triggers = parsed.Triggers ?? new List<WorkflowTrigger>();
        }
        catch (JsonException jsonEx)
        {
            // Logged, then rethrown as an ArgumentException with the JsonException as its inner
            // exception, so callers see a bad-argument error instead of a serializer one.
            _logger.LogWarning(jsonEx, "Invalid workflow definition JSON for {WorkflowDefinitionId}", definition.WorkflowDefinitionId);
            throw new ArgumentException("Definition is not valid workflow definition JSON", nameof(definition), jsonEx);
        }
    }

    /// <summary>
    /// Private shape for System.Text.Json to bind the top-level definition keys; by default, other
    /// keys in the JSON are ignored.
    /// </summary>
    private class WorkflowDefinitionJson
    {
        public string InitialState { get; set; }
        public List<string> FinalStates { get; set; }
        public Dictionary<string, WorkflowStateDefinition> States { get; set; }
        public List<WorkflowTransition> Transitions { get; set; }
        public Dictionary<string, WorkflowEventDefinition> Events { get; set; }
        public Dictionary<string, WorkflowJobDefinition> Jobs { get; set; }
        public List<WorkflowTrigger> Triggers { get; set; }
    }
}
