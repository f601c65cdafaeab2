/*
 * Wraps WorkflowParser for callers that want a result object rather than exceptions.
 * ParseWorkflowAsync parses the description, runs ValidateWorkflowAsync over the definition and
 * lets the validation decide Success. Any exception is turned into a failed result carrying its
 * message. Validation does its work synchronously and hands back a completed task.
 */
using Microsoft.Extensions.Logging;
using Orion.Common.Interfaces;
using Orion.Common.Workflows;
using Orion.Services.Interfaces;

namespace Orion.Services.WorkflowParsing;

/// <summary>
/// Parses workflow descriptions and checks that the state machine they give holds together.
/// </summary>
public class WorkflowParserService : IWorkflowParserService
{
    private readonly WorkflowParser _parser;
    private readonly ILogger<WorkflowParserService> _logger;

    public WorkflowParserService(WorkflowParser parser, ILogger<WorkflowParserService> logger)
    {
        _parser = parser ?? throw new ArgumentNullException(nameof(parser));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<WorkflowParseResult> ParseWorkflowAsync(string humanLanguageDescription, ITenantContext tenantContext)
    {
        try
        {
            var result = await _parser.ParseWithDetailsAsync(humanLanguageDescription);
            result.Validation = await ValidateWorkflowAsync(result.Definition!);
            // This overwrites the Success = true the parser set, so only validation errors, not
            // warnings, make the result fail.
            result.Success = result.Validation.IsValid;
            // Errors are joined with "; ", e.g. "Initial state 'a' is not declared; Transition
            // state 'b' is not declared".
            result.ErrorMessage = result.Success ? null : string.Join("; ", result.Validation.Errors);
            return result;
        }
        catch (Exception ex)
        {
            // Every exception ends here, including the ArgumentException for blank input; a null
            // tenant context is tolerated and logs a null tenant id.
            _logger.LogWarning(ex, "Could not parse workflow description for tenant {TenantId}", tenantContext?.CurrentTenantId);
            return new WorkflowParseResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Errors for an initial, final, transition or timeout state that is not declared; warnings for an
    /// executed job with no JOB block and a transition event with no EVENT.
    /// </summary>
    public Task<WorkflowValidationResult> ValidateWorkflowAsync(WorkflowDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var result = new WorkflowValidationResult();

        // A null state and an undeclared one give the same error, with empty quotes for null, e.g.
        // "Initial state '' is not declared".
        void RequireState(string? state, string role)
        {
            if (string.IsNullOrEmpty(state) || !definition.States.ContainsKey(state))
                result.Errors.Add($"{role} state '{state}' is not declared");
        }

        RequireState(definition.InitialState, "Initial");
        definition.FinalStates.ForEach(state => RequireState(state, "Final"));
        // A transition whose two ends are both undeclared adds two errors.
        foreach (var transition in definition.Transitions)
        {
            RequireState(transition.From, "Transition");
            RequireState(transition.To, "Transition");
            if (!definition.Events.ContainsKey(transition.Event))
                result.Warnings.Add($"Transition event '{transition.Event}' has no EVENT");
        }

        foreach (var state in definition.States.Values)
        {
            // The timeout target is required only when the state has a Timeout.
            if (state.Timeout != null)
                RequireState(state.TimeoutTransitionTo, "Timeout");
            foreach (var job in state.OnEnter.Where(job => !definition.Jobs.ContainsKey(job.Name)))
                result.Warnings.Add($"Job '{job.Name}' executed in state '{state.Name}' has no JOB block");
        }

        result.IsValid = result.Errors.Count == 0;
        return Task.FromResult(result);
    }
}
