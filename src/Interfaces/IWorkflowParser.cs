using Orion.Common.Workflows;

namespace Orion.Services.Interfaces;

/// <summary>
/// Core parser interface for converting human language descriptions to structured workflow definitions.
/// </summary>
public interface IWorkflowParser
{
    /// <summary>
    /// Parses a human-language description into a structured workflow definition.
    /// </summary>
    /// <param name="humanDescription">Workflow description in natural language</param>
    /// <returns>Structured workflow definition with steps, parameters, and dependencies</returns>
    Task<WorkflowDefinition> ParseAsync(string humanDescription);
}
