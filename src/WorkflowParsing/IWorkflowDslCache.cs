namespace Orion.Services.WorkflowParsing;

/// <summary>
/// Abstraction over caching for workflow definitions.
/// </summary>
public interface IWorkflowDslCache
{
    /// <summary>
    /// Retrieves a workflow DSL from the cache.
    /// </summary>
    /// <param name="key">Cache key for the workflow definition</param>
    /// <returns>Cached value if found, otherwise null</returns>
    Task<string?> GetAsync(string key);
    
    /// <summary>
    /// Stores a workflow DSL inside the cache with an expiration.
    /// </summary>
    /// <param name="key">Cache key</param>
    /// <param name="value">Workflow definition to store</param>
    /// <param name="expiration">Time to live for the cached entry</param>
    Task SetAsync(string key, string value, TimeSpan expiration);
}
