using Orion.Common.Workflows;

namespace Orion.Services.WorkflowParsing;

/// <summary>
/// Parses workflow descriptions into fully structured <see cref="WorkflowDefinition"/>
/// </summary>
public interface IWorkflowParser
{
    /// <summary>
    /// Parses a workflow description into a <see cref="WorkflowDefinition"/>.
    /// </summary>
    /// <param name="humanDescription">Workflow description</param>
    /// <returns>Parsed workflow definition</returns>
    Task<WorkflowDefinition> ParseAsync(string humanDescription);
}
