/*
 * Tests workflow definitions end to end: building them from the example DSL, from a
 * natural-language description passed through the parser service, or from JSON, and then managing
 * their lifecycle. Definitions are created through IWorkflowDefinitionService, with tenant and
 * user contexts resolved from a caller scope, so every call is tied to that tenant. The lifecycle
 * test chains update, lookup, paging, instantiation into the workflow orchestrator, validation,
 * versioned duplication and soft delete. It ends by showing that another tenant can't see the
 * definition. The last test calls WorkflowDslParser directly to check line-numbered syntax errors
 * and how validation splits errors from warnings.
 */
using Microsoft.Extensions.DependencyInjection;
using OElite;
using Orion.Common.Interfaces;
using Orion.Common.WorkflowDefinitions.Requests;
using Orion.Common.Workflows;
using Orion.Services.Interfaces;
using Orion.Services.WorkflowParsing;

namespace Orion.Services.Tests;

[Collection(nameof(OrionCollection))]
public class WorkflowDefinitionTests
{
    private readonly OrionFixture _fixture;

    public WorkflowDefinitionTests(OrionFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Resolves the definition service together with the tenant and user contexts of the same
    /// scope, so the contexts passed to each call match that scope's caller.
    /// </summary>
    private static (IWorkflowDefinitionService Service, ITenantContext Tenant, IUserContext User) Resolve(IServiceScope scope) =>
        (scope.ServiceProvider.GetRequiredService<IWorkflowDefinitionService>(),
         scope.ServiceProvider.GetRequiredService<ITenantContext>(),
         scope.ServiceProvider.GetRequiredService<IUserContext>());

    [Fact]
    public async Task Definition_created_from_the_example_DSL_keeps_its_states_transitions_events_and_jobs()
    {
        // The caller scope fixes the tenant and user that the contexts resolved below represent.
        using var scope = _fixture.Caller("tenant-dsl", "user-1");
        var (service, tenant, user) = Resolve(scope);

        var created = await service.CreateDefinitionAsync(new CreateWorkflowDefinitionRequest
        {
            WorkflowDefinitionId = "order-processing", WorkflowType = "Order", Name = "Orders",
            HumanDescription = WorkflowDslExample.OrderProcessingDsl
        }, tenant, user);

        // These counts and values must match WorkflowDslExample.OrderProcessingDsl, so changing
        // that example breaks these assertions.
        Assert.Equal("order_created", created.InitialState);
        Assert.Equal(new[] { "order_completed", "order_cancelled" }, created.FinalStates);
        Assert.Equal(6, created.States.Count);
        // The state's timeout is kept as DSL text, for example "24h", alongside the state it moves
        // to when it expires.
        Assert.Equal(("24h", "order_cancelled"), (created.States["order_created"].Timeout, created.States["order_created"].TimeoutTransitionTo));
        // A step in OnEnter keeps its own priority and attempt count, distinct from the job
        // declaration checked below: 3 attempts on the step, 5 in the job.
        var process = Assert.Single(created.States["payment_processing"].OnEnter);
        Assert.Equal(("process_payment_job", "high", 3), (process.Name, process.Priority, process.MaxAttempts));
        Assert.Equal(5, created.Transitions.Count);
        // A transition keeps its guard: payment_completed leads to payment_failed only when the
        // payment.status condition holds.
        Assert.Contains(created.Transitions, t => t.From == "payment_processing" && t.To == "payment_failed"
            && t.Event == "payment_completed" && t.Condition == "payment.status == 'failed'");
        Assert.Equal("SIGNAL", created.Events["payment_retry_requested"].Type);
        Assert.Equal(4, created.Events.Count);
        var job = created.Jobs["process_payment_job"];
        Assert.Equal(("PaymentService.ProcessPaymentCommand", "high", "60s", 5, "exponential(2.0)"),
            (job.Type, job.Priority, job.Timeout, job.MaxAttempts, job.Backoff));
        Assert.Equal(3, created.Jobs.Count);

        // Round trip: the stored Definition text of the first result is passed as Definition
        // instead of HumanDescription, and all counts, including the OnEnter list, must survive.
        var copy = await service.CreateDefinitionAsync(new CreateWorkflowDefinitionRequest
        {
            WorkflowDefinitionId = "order-copy", WorkflowType = "Order", Name = "Copy", Definition = created.Definition
        }, tenant, user);
        Assert.Equal((6, 5, 3, 3), (copy.States.Count, copy.Transitions.Count, copy.Jobs.Count, copy.States["order_created"].OnEnter.Count));
    }

    [Fact]
    public async Task Natural_language_is_turned_into_DSL_by_the_model_once_and_then_served_from_the_cache()
    {
        using var scope = _fixture.Caller("tenant-words", "user-1");
        var (service, tenant, user) = Resolve(scope);
        // A random GUID makes the description unique, so the first parse can't be served from the
        // cache.
        var description = $"Receive order {Guid.NewGuid():N}, then charge the card, then ship the parcel";
        var parser = scope.ServiceProvider.GetRequiredService<IWorkflowParserService>();

        var first = await parser.ParseWorkflowAsync(description, tenant);
        Assert.True(first.Success, first.ErrorMessage);
        Assert.StartsWith("WORKFLOW ", first.GeneratedDsl);
        // The expected model name and a positive token count show this result came from a model
        // call.
        Assert.Equal("openai/gpt-4-turbo", first.Model);
        Assert.True(first.TokensUsed > 0);
        // Three clauses joined by "then" are expected to give three states.
        Assert.Equal(3, first.Definition!.States.Count);

        var created = await service.CreateDefinitionAsync(new CreateWorkflowDefinitionRequest
        {
            WorkflowDefinitionId = "shipping", WorkflowType = "Shipping", Name = "Shipping", HumanDescription = description
        }, tenant, user);
        Assert.Equal(first.Definition.InitialState, created.InitialState);
        // The single final state is named after the last clause.
        Assert.Equal("ship_the_parcel", Assert.Single(created.FinalStates));

        // The same text parsed again returns identical DSL with zero tokens used, which shows it
        // was served from the cache.
        var second = await parser.ParseWorkflowAsync(description, tenant);
        Assert.Equal((first.GeneratedDsl, 0), (second.GeneratedDsl, second.TokensUsed));
        // Whitespace-only input is reported as unsuccessful rather than thrown.
        Assert.False((await parser.ParseWorkflowAsync("  ", tenant)).Success);
    }

    [Fact]
    public async Task Definition_is_updated_listed_instantiated_validated_duplicated_and_soft_deleted_within_its_tenant()
    {
        using var scope = _fixture.Caller("tenant-defs", "user-1");
        var (service, tenant, user) = Resolve(scope);
        // A minimal JSON definition with two states and one transition; it is valid, so later
        // validation succeeds.
        const string json = """{"initialState":"draft","finalStates":["done"],"states":{"draft":{"name":"draft"},"done":{"name":"done"}},"transitions":[{"from":"draft","to":"done","event":"finish"}]}""";
        // Every request shares the JSON, version 1 and the docs tag; only the id and category
        // vary, and the paged query below filters on both.
        CreateWorkflowDefinitionRequest Request(string id, string category) => new()
        {
            WorkflowDefinitionId = id, WorkflowType = "Doc", Name = "Doc " + id, Category = category, Version = "1", Definition = json, Tags = { "docs" }
        };

        var created = await service.CreateDefinitionAsync(Request("doc", "paper"), tenant, user);
        await service.CreateDefinitionAsync(Request("memo", "paper"), tenant, user);
        await service.CreateDefinitionAsync(Request("note", "other"), tenant, user);
        // Creating a second definition with the id doc in the same tenant is rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateDefinitionAsync(Request("doc", "paper"), tenant, user));
        // The id-based service methods take a DbObjectId built from created.Id, while
        // GetDefinitionByIdAsync takes the WorkflowDefinitionId text.
        var id = new DbObjectId(created.Id);
        Assert.Equal(("draft", 2), (created.InitialState, created.States.Count));

        // Partial update: only Name and Description are set, and the parsed InitialState stays as
        // it was.
        var updated = await service.UpdateDefinitionAsync(id, new UpdateWorkflowDefinitionRequest { Name = "Document", Description = "letters" }, tenant);
        Assert.Equal(("Document", "letters", "draft"), (updated.Name, updated.Description, updated.InitialState));
        Assert.Equal("Document", (await service.GetDefinitionAsync(id, tenant)).Name);
        Assert.Equal(created.Id, (await service.GetDefinitionByIdAsync("doc", tenant)).Id);

        // Category paper with tag docs matches doc and memo; a page size of 1 gives 2 pages, and
        // page 2 holds "Doc memo", so doc is expected to sort first.
        var page = await service.ListDefinitionsAsync(new WorkflowDefinitionQuery { Category = "paper", Tag = "docs", PageSize = 1, PageNumber = 2 }, tenant);
        Assert.Equal((2, 2, "Doc memo"), (page.TotalCount, page.TotalPages, Assert.Single(page.Items).Name));
        // Search is expected to ignore case: LETTERS finds exactly the one definition whose
        // description is letters.
        Assert.Single((await service.ListDefinitionsAsync(new WorkflowDefinitionQuery { SearchTerm = "LETTERS" }, tenant)).Items);

        // Instantiation creates a workflow at the definition's initial state, named after the
        // definition, and it raises UsageCount to 1.
        var workflow = await service.InstantiateWorkflowAsync(id, new InstantiateWorkflowRequest(), tenant, user);
        Assert.Equal(("draft", "Document"), (workflow.CurrentState, workflow.Name));
        var workflows = scope.ServiceProvider.GetRequiredService<IWorkflowOrchestrator>();
        var stored = await workflows.GetWorkflowAsync(workflow.Id);
        Assert.Equal(("Doc", "draft"), (stored!.WorkflowType, stored.CurrentState));
        Assert.True(await workflows.StartWorkflowAsync(workflow.Id));
        Assert.Contains(await workflows.GetActiveWorkflowsAsync(), w => w.Id == workflow.Id);
        Assert.Equal(1, (await service.GetDefinitionAsync(id, tenant)).UsageCount);
        Assert.True((await service.ValidateDefinitionAsync(id, tenant)).IsValid);

        var duplicate = await service.DuplicateDefinitionAsync(id, "2", tenant, user);
        // Duplicating as version 2 derives the id by appending -v2, and the copy is not marked as
        // latest.
        Assert.Equal(("doc-v2", "2", "draft", false), (duplicate.WorkflowDefinitionId, duplicate.Version, duplicate.InitialState, duplicate.IsLatest));

        // A definition with no initial state is accepted by update and leaves InitialState empty;
        // only ValidateDefinitionAsync reports the problem.
        var broken = await service.UpdateDefinitionAsync(new DbObjectId(duplicate.Id),
            new UpdateWorkflowDefinitionRequest { Definition = """{"states":{}}""" }, tenant);
        Assert.Equal(string.Empty, broken.InitialState);
        var validation = await service.ValidateDefinitionAsync(new DbObjectId(duplicate.Id), tenant);
        Assert.False(validation.IsValid);
        Assert.Contains("InitialState is required", validation.Errors);

        // Delete is soft: the record stays readable with IsActive false but can no longer be
        // instantiated.
        Assert.True(await service.DeleteDefinitionAsync(id, tenant));
        Assert.False((await service.GetDefinitionAsync(id, tenant)).IsActive);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.InstantiateWorkflowAsync(id, new InstantiateWorkflowRequest(), tenant, user));

        // A caller in another tenant gets UnauthorizedAccessException when looking up by
        // DbObjectId but null when looking up by WorkflowDefinitionId.
        using var other = _fixture.Caller("tenant-defs-other");
        var (otherService, otherTenant, _) = Resolve(other);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => otherService.GetDefinitionAsync(id, otherTenant));
        Assert.Null(await otherService.GetDefinitionByIdAsync("doc", otherTenant));
    }

    [Fact]
    public async Task DSL_errors_name_the_line_and_validation_reports_undeclared_states_and_missing_blocks()
    {
        var error = Assert.Throws<FormatException>(() => WorkflowDslParser.Parse("WORKFLOW W {\n  INITIAL_STATE: a\n  STAT a {\n}\n}"));
        Assert.StartsWith("Line 3:", error.Message);
        Assert.StartsWith("Line 1:", Assert.Throws<FormatException>(() => WorkflowDslParser.Parse("WORKFLOW W {\n")).Message);

        var definition = WorkflowDslParser.Parse("""
            WORKFLOW W {
                INITIAL_STATE: start
                FINAL_STATES: [end]
                STATE start {
                    ON_ENTER {
                        EXECUTE unknown_job
                    }
                    TIMEOUT 5m {
                        TRANSITION_TO nowhere
                    }
                }
                TRANSITION start -> gone ON go
            }
            """);
        // Undeclared final, transition and timeout states are errors, listed in that order; the
        // definition's other issues are counted as two warnings and don't make errors.
        var parser = _fixture.Services.GetRequiredService<IWorkflowParserService>();
        var result = await parser.ValidateWorkflowAsync(definition);

        Assert.False(result.IsValid);
        Assert.Equal(new[] { "Final state 'end' is not declared", "Transition state 'gone' is not declared", "Timeout state 'nowhere' is not declared" }, result.Errors);
        Assert.Equal(2, result.Warnings.Count);
        // The example DSL must keep passing validation.
        Assert.True((await parser.ValidateWorkflowAsync(WorkflowDslParser.Parse(WorkflowDslExample.OrderProcessingDsl))).IsValid);
    }
}
