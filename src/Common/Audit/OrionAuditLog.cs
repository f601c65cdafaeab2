/*
 * Audit record shape: one event with the user, the resource and action, the request's address and
 * agent, a security flag and a two-level severity. A list type carries TotalRecordsCount beside
 * the entries it holds.
 */
namespace Orion.Common.Audit;

public enum AuditSeverity
{
    Low,
    High
}

public class OrionAuditLog : OrionEntity
{
    public string EventType { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public string? ResourceType { get; set; }
    public string? ResourceId { get; set; }
    public string? Action { get; set; }
    public string? Details { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public DateTime Timestamp { get; set; }
    public bool IsSecurityEvent { get; set; }
    public AuditSeverity Severity { get; set; }
}

public class OrionAuditLogCollection : List<OrionAuditLog>
{
    public int TotalRecordsCount { get; set; }
}
