using Orion.Common.Monitoring;
using Orion.Common.Monitoring.Enums;

namespace Orion.Services.Monitoring;

/// <summary>
/// Service for sending incident notifications
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// Send an incident notification over a specific channel
    /// </summary>
    Task SendIncidentNotificationAsync(Incident incident, NotificationChannelType channelType);

    /// <summary>
    /// Send incident notifications over all configured channels
    /// </summary>
    Task SendIncidentNotificationsAsync(Incident incident);
}
