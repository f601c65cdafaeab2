namespace Orion.Services.Interfaces.Events;

/// <summary>
/// Provides statistical information about the event stream.
/// </summary>
public class EventStreamStats
{
    /// <summary>
    /// Gets or sets the tenant identifier.
    /// </summary>
    public string TenantId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the total number of events in the stream.
    /// </summary>
    public long TotalEvents { get; set; }

    /// <summary>
    /// Gets or sets the number of events today.
    /// </summary>
    public long EventsToday { get; set; }

    /// <summary>
    /// Gets or sets the number of events this week.
    /// </summary>
    public long EventsThisWeek { get; set; }

    /// <summary>
    /// Gets or sets the number of events this month.
    /// </summary>
    public long EventsThisMonth { get; set; }

    /// <summary>
    /// Gets or sets the oldest event timestamp.
    /// </summary>
    public DateTime OldestEvent { get; set; }

    /// <summary>
    /// Gets or sets the newest event timestamp.
    /// </summary>
    public DateTime NewestEvent { get; set; }

    /// <summary>
    /// Gets or sets event counts by event type.
    /// </summary>
    public Dictionary<string, long> EventTypeCounts { get; set; } = new();
}
