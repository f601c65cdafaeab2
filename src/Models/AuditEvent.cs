namespace Orion.Services.Models;

/// <summary>
///     Resource audit event model
/// </summary>
public class AuditEvent
{
    /// <summary>
    ///     Event type
    /// </summary>
    public string EventType { get; set; } = string.Empty;

    /// <summary>
    ///     Resource type
    /// </summary>
    public string ResourceType { get; set; } = string.Empty;

    /// <summary>
    ///     Resource identifier
    /// </summary>
    public string ResourceId { get; set; } = string.Empty;

    /// <summary>
    ///     Action performed
    /// </summary>
    public string Action { get; set; } = string.Empty;

    /// <summary>
    ///     Event details
    /// </summary>
    public string? Details { get; set; }

    /// <summary>
    ///     Tenant identifier
    /// </summary>
    public string? TenantId { get; set; }

    /// <summary>
    ///     Application identifier
    /// </summary>
    public string? ApplicationId { get; set; }

    /// <summary>
    ///     Namespace identifier
    /// </summary>
    public string? Namespace { get; set; }

    /// <summary>
    ///     User identifier
    /// </summary>
    public string? UserId { get; set; }

    /// <summary>
    ///     Event timestamp
    /// </summary>
    public DateTime Timestamp { get; set; }
}
