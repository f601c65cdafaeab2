/*
 * Sends incident notifications through a sender chosen by channel type.
 * SendIncidentNotificationsAsync walks a fixed channel list that holds only Email and calls
 * SendIncidentNotificationAsync for each entry. It logs and swallows each channel's errors so that
 * one failing channel cannot stop the rest. Each sender writes the incident's title and status to
 * the log and completes with no further work.
 */
using Microsoft.Extensions.Logging;
using Orion.Common.Monitoring;
using Orion.Common.Monitoring.Enums;

namespace Orion.Services.Monitoring;

/// <summary>
///     Service for sending notifications
/// </summary>
public class NotificationService : OElite.IOEliteService, INotificationService
{
    private readonly ILogger<NotificationService> _logger;

    /// <summary>
    ///     Initializes a new instance of the <see cref="NotificationService"/> class
    /// </summary>
    /// <param name="logger">Logger</param>
    public NotificationService(ILogger<NotificationService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task SendIncidentNotificationAsync(Incident incident, NotificationChannelType channelType)
    {
        _logger.LogInformation(
            "Sending {ChannelType} notification for incident: {IncidentId}",
            channelType,
            incident.Id);

        // An unsupported channel value only logs a warning and returns normally, so callers get
        // the same outcome as for a sent notification.
        switch (channelType)
        {
            case NotificationChannelType.Email:
                await SendEmailNotificationAsync(incident);
                break;

            case NotificationChannelType.Sms:
                await SendSmsNotificationAsync(incident);
                break;

            case NotificationChannelType.Webhook:
                await SendWebhookNotificationAsync(incident);
                break;

            default:
                _logger.LogWarning(
                    "Unsupported notification channel: {ChannelType}",
                    channelType);
                break;
        }
    }

    /// <inheritdoc />
    public async Task SendIncidentNotificationsAsync(Incident incident)
    {
        // Because Email is the only entry, the SMS and webhook senders run only when a caller
        // passes those channels to SendIncidentNotificationAsync directly.
        var channels = new[] { NotificationChannelType.Email };

        foreach (var channel in channels)
        {
            try
            {
                await SendIncidentNotificationAsync(incident, channel);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Failed to send {ChannelType} notification for incident: {IncidentId}",
                    channel,
                    incident.Id);
            }
        }
    }

    /// <summary>
    ///     Sends email notification
    /// </summary>
    /// <param name="incident">Incident to notify</param>
    private async Task SendEmailNotificationAsync(Incident incident)
    {
        _logger.LogInformation(
            "Email notification: Incident '{Title}' - Status: {Status}",
            incident.Title,
            incident.Status);

        // Awaiting an already completed task makes the method finish synchronously, and the log
        // line above is its whole effect.
        await Task.CompletedTask;
    }

    /// <summary>
    ///     Sends SMS notification
    /// </summary>
    /// <param name="incident">Incident to notify</param>
    private async Task SendSmsNotificationAsync(Incident incident)
    {
        _logger.LogInformation(
            "SMS notification: Incident '{Title}' - Status: {Status}",
            incident.Title,
            incident.Status);

        // As with email, the log line is the whole effect, and the method completes synchronously.
        await Task.CompletedTask;
    }

    /// <summary>
    ///     Sends webhook notification
    /// </summary>
    /// <param name="incident">Incident to notify</param>
    private async Task SendWebhookNotificationAsync(Incident incident)
    {
        _logger.LogInformation(
            "Webhook notification: Incident '{Title}' - Status: {Status}",
            incident.Title,
            incident.Status);

        // As with the other senders, nothing is sent beyond the log line.
        await Task.CompletedTask;
    }
}
