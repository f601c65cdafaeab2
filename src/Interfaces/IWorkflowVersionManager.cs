using Orion.Common.Workflows;
using OElite;

namespace Orion.Services.Interfaces;

/// <summary>
/// Service for managing workflow definition versioning and migration
/// </summary>
public interface IWorkflowVersionManager : IOEliteService
{
    /// <summary>
    /// Create a new version of a workflow definition
    /// </summary>
    Task<WorkflowDefinition> CreateVersionAsync(
        string workflowType,
        string definition,
        string? description = null);

    /// <summary>
    /// Get the latest version of a workflow definition
    /// </summary>
    Task<WorkflowDefinition> GetLatestVersionAsync(string workflowType);

    /// <summary>
    /// Get a specific version of a workflow definition
    /// </summary>
    Task<WorkflowDefinition> GetVersionAsync(string workflowType, string version);

    /// <summary>
    /// Get all versions of a workflow definition, ordered descending.
    /// </summary>
    Task<List<WorkflowDefinition>> GetVersionsAsync(string workflowType);

    /// <summary>
    /// Resolve a version specifier (e.g., "1.0", "1.*", "latest") to an actual definition.
    /// </summary>
    Task<WorkflowDefinition> ResolveVersionAsync(string workflowType, string versionSpecifier);
}
