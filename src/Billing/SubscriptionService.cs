/*
 * Keeps one active subscription per tenant on top of ISubscriptionRepository. Creation refuses a
 * tenant the repository already returns a subscription for. Upgrade and cancel load the
 * subscription through GetActiveAsync, change it in memory and save it with UpdateAsync. In both
 * places where expiry is set, ExpiryFrom derives it from the start date: one year for Annual and
 * one month otherwise. Usage checks and increments go straight to IUsageTracker, and tier prices
 * come from the static SubscriptionTierConfig table.
 */
using Microsoft.Extensions.Logging;
using Orion.Common.Billing;
using Orion.Data.Interfaces;
using Orion.Services.Usage;

namespace Orion.Services.Billing;

/// <summary>
/// Tenant subscriptions, one active a tenant, with usage counted and limited by the usage tracker.
/// </summary>
public class SubscriptionService : ISubscriptionService
{
    private readonly ISubscriptionRepository _subscriptionRepository;
    private readonly IUsageTracker _usageTracker;
    private readonly ILogger<SubscriptionService> _logger;

    public SubscriptionService(
        ISubscriptionRepository subscriptionRepository,
        IUsageTracker usageTracker,
        ILogger<SubscriptionService> logger)
    {
        _subscriptionRepository = subscriptionRepository ?? throw new ArgumentNullException(nameof(subscriptionRepository));
        _usageTracker = usageTracker ?? throw new ArgumentNullException(nameof(usageTracker));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Subscription> CreateSubscriptionAsync(string tenantId, SubscriptionTier tier, BillingPeriod period)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        // The existence check runs before anything is written, so a tenant that already has a
        // subscription gets InvalidOperationException and no record is added.
        if (await _subscriptionRepository.GetByTenantIdAsync(tenantId) != null)
            throw new InvalidOperationException($"Tenant {tenantId} already has an active subscription");

        // One timestamp feeds both StartDateUtc and the expiry. A Monthly start on the last day of
        // a 31-day month that is followed by a 30-day month expires on that month's 30th, because
        // AddMonths clamps to the month's last day.
        var now = DateTime.UtcNow;
        var subscription = await _subscriptionRepository.AddAsync(new Subscription
        {
            OwnerTenantId = tenantId,
            Tier = tier,
            BillingPeriod = period,
            StartDateUtc = now,
            ExpiryUtc = ExpiryFrom(now, period)
        });

        _logger.LogInformation("Created {Tier} ({Period}) subscription for tenant {TenantId}", tier, period, tenantId);
        return subscription;
    }

    public Task<Subscription?> GetSubscriptionAsync(string tenantId) => _subscriptionRepository.GetByTenantIdAsync(tenantId);

    public async Task<Subscription> UpgradeSubscriptionAsync(string tenantId, SubscriptionTier newTier, BillingPeriod period)
    {
        var subscription = await GetActiveAsync(tenantId);
        subscription.Tier = newTier;
        subscription.BillingPeriod = period;
        // Expiry is recomputed from the original start, not from now: a Monthly subscription moved
        // to Annual ends one year after its first start.
        subscription.ExpiryUtc = ExpiryFrom(subscription.StartDateUtc, period);
        _logger.LogInformation("Tenant {TenantId} moved to {Tier} ({Period})", tenantId, newTier, period);
        // Changes stay in memory until this call, and the method returns what the repository
        // returns rather than the local object.
        return await _subscriptionRepository.UpdateAsync(subscription);
    }

    public async Task<Subscription> CancelSubscriptionAsync(string tenantId, string reason)
    {
        var subscription = await GetActiveAsync(tenantId);
        // Cancelling marks the record inactive and stamps the time and reason; the record is
        // updated, not deleted.
        subscription.IsActive = false;
        subscription.CancelledOnUtc = DateTime.UtcNow;
        subscription.CancellationReason = reason;
        _logger.LogInformation("Cancelled subscription of tenant {TenantId}: {Reason}", tenantId, reason);
        return await _subscriptionRepository.UpdateAsync(subscription);
    }

    public async Task<bool> IsUsageExceededAsync(string tenantId, string resourceName)
    {
        // Takes two tracker calls: the current usage is read first and then passed to
        // IsLimitExceededAsync, so the verdict is about that value.
        var usage = await _usageTracker.GetUsageAsync(tenantId, resourceName);
        return await _usageTracker.IsLimitExceededAsync(tenantId, resourceName, usage);
    }

    /// <summary>
    /// With no count given, usage goes up by 1.
    /// </summary>
    public Task IncrementUsageAsync(string tenantId, string resourceName, long count = 1) =>
        _usageTracker.IncrementUsageAsync(tenantId, resourceName, count);

    public TierConfig GetTierConfig(SubscriptionTier tier) => SubscriptionTierConfig.GetConfig(tier);

    /// <summary>
    /// Any period other than Annual adds one month.
    /// </summary>
    private static DateTime ExpiryFrom(DateTime start, BillingPeriod period) =>
        period == BillingPeriod.Annual ? start.AddYears(1) : start.AddMonths(1);

    /// <summary>
    /// Shared by upgrade and cancel: a tenant with no subscription makes them throw
    /// InvalidOperationException instead of working on null.
    /// </summary>
    private async Task<Subscription> GetActiveAsync(string tenantId) =>
        await _subscriptionRepository.GetByTenantIdAsync(tenantId)
        ?? throw new InvalidOperationException($"No active subscription found for tenant {tenantId}");
}
