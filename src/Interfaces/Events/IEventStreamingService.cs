using Orion.Common.Biz.Events;
using OElite;

namespace Orion.Services.Interfaces.Events;

/// <summary>
/// Service for event streaming and publishing
/// </summary>
public interface IEventStreamingService : IOEliteService
{
    /// <summary>Publish an event.</summary>
    Task<EventStream> PublishAsync(
        EventStream eventStream,
        CancellationToken cancellationToken = default);

    /// <summary>Subscribe to event stream.</summary>
    Task<string> SubscribeAsync(
        string tenantId,
        string eventType,
        Func<EventStream, Task> callback,
        CancellationToken cancellationToken = default);

    /// <summary>Unsubscribe from stream.</summary>
    void Unsubscribe(string subscriptionId);

    /// <summary>Get events from stream.</summary>
    Task<List<EventStream>> GetEventsAsync(
        string tenantId,
        string? eventType = null,
        int limit = 100,
        CancellationToken cancellationToken = default);

    /// <summary>Get events by source.</summary>
    Task<List<EventStream>> GetEventsBySourceAsync(
        string tenantId,
        string sourceId,
        int limit = 100,
        CancellationToken cancellationToken = default);

    /// <summary>Replay events from sequence.</summary>
    Task<int> ReplayEventsAsync(
        string tenantId,
        string eventType,
        long fromSequenceNumber,
        Func<EventStream, Task> callback,
        CancellationToken cancellationToken = default);

    /// <summary>Get stream statistics.</summary>
    Task<EventStreamStats> GetStatsAsync(
        string tenantId,
        CancellationToken cancellationToken = default);
}
