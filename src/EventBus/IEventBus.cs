/*
 * Typed publish/subscribe contract. Each Subscribe returns an id for Unsubscribe and can take a
 * caller-chosen id, and one overload adds a retry count and delay.
 */
using System;
using System.Threading;
using OElite;

namespace Orion.Services.EventBus;

public interface IEventBus : IOEliteService
{
    string Subscribe<TEvent>(Func<TEvent, CancellationToken, System.Threading.Tasks.Task> handler, string? subscriptionId = null);
    string Subscribe<TEvent>(Func<TEvent, CancellationToken, System.Threading.Tasks.Task> handler, int maxRetries, TimeSpan retryDelay, string? subscriptionId = null);
    void Unsubscribe(string subscriptionId);
    System.Threading.Tasks.Task PublishAsync<TEvent>(TEvent @event, CancellationToken cancellationToken = default);
    bool IsConnected { get; }
}
