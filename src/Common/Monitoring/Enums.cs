/*
 * Monitoring enums: monitor state and kind, one check's outcome, and alert channels. The first
 * member of each holds the zero value.
 */
namespace Orion.Common.Monitoring.Enums;

public enum MonitorStatus
{
    Unknown,
    Up,
    Degraded,
    Down
}

public enum MonitorType
{
    Http,
    Https,
    Tcp,
    Ping
}

public enum HealthCheckStatus
{
    Unknown,
    Success,
    Degraded,
    Failed,
    Timeout,
    ConnectionError,
    SslError,
    DnsError
}

public enum NotificationChannelType
{
    Email,
    Sms,
    Webhook
}
