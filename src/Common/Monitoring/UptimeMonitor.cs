/*
 * Uptime monitoring records: what a monitor checks and how often, each check's outcome, a result
 * list type carrying a total count, and a bare incident with title and status.
 */
using OElite;
using Orion.Common.Monitoring.Enums;

namespace Orion.Common.Monitoring;

public class UptimeMonitor : OrionEntity
{
    public string? Name { get; set; }
    public MonitorType MonitorType { get; set; }

    /// <summary>What is checked: a URL for HTTP(S), host:port for TCP, a host for ping.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// Both are seconds: by default a check may take 30 seconds and runs every 300 seconds, which
    /// is every five minutes.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
    public int IntervalSeconds { get; set; } = 300;
    public bool IsActive { get; set; } = true;
    public MonitorStatus Status { get; set; } = MonitorStatus.Unknown;
    public DateTime? LastCheckedUtc { get; set; }
}

public class UptimeCheckResult : OrionEntity
{
    public DbObjectId MonitorId { get; set; }
    public DateTime CheckedAtUtc { get; set; }
    public HealthCheckStatus Status { get; set; }
    /// <summary>
    /// Milliseconds, unlike the monitor's second-based settings, so the default 30-second timeout
    /// is 30000 here.
    /// </summary>
    public long ResponseTimeMs { get; set; }
    public int? HttpStatusCode { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Free-form extra data for each check; the values are untyped objects.
    /// </summary>
    public Dictionary<string, object> Details { get; set; } = new();
}

public class UptimeCheckResultCollection : List<UptimeCheckResult>
{
    public int TotalRecordsCount { get; set; }
}

public class Incident : OrionEntity
{
    public string? Title { get; set; }
    public string? Status { get; set; }
}
