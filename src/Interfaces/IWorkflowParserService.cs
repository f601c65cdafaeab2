using Orion.Common.Workflows;
using Orion.Common.Interfaces;
using OElite;

namespace Orion.Services.Interfaces;

public interface IWorkflowParserService : IOEliteService
{
    /// <summary>
    /// Parse human-language workflow description and persist to workflow
    /// </summary>
    Task<WorkflowParseResult> ParseWorkflowAsync(
        string humanLanguageDescription,
        ITenantContext tenantContext);

    /// <summary>
    /// Validate workflow definition before execution
    /// </summary>
    Task<WorkflowValidationResult> ValidateWorkflowAsync(
        WorkflowDefinition definition);
}
