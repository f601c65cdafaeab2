namespace Orion.Services.Models;

/// <summary>
///     Security event model
/// </summary>
public class SecurityEvent
{
    /// <summary>
    ///     Event type
    /// </summary>
    public string EventType { get; set; } = string.Empty;

    /// <summary>
    ///     Event description
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    ///     IP address
    /// </summary>
    public string? IpAddress { get; set; }

    /// <summary>
    ///     User agent
    /// </summary>
    public string? UserAgent { get; set; }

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
