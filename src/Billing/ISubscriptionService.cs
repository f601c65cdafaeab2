/*
 * Tenant subscription contract using Orion's own Subscription type rather than Stripe's. It covers
 * tier changes, cancellation with a reason, per-resource usage counting with an exceeded check,
 * and tier configuration lookup.
 */
using Orion.Common.Billing;
using System.Threading.Tasks;

namespace Orion.Services.Billing;

public interface ISubscriptionService
{
    Task<Subscription> CreateSubscriptionAsync(string tenantId, SubscriptionTier tier, BillingPeriod period);
    Task<Subscription?> GetSubscriptionAsync(string tenantId);
    Task<Subscription> UpgradeSubscriptionAsync(string tenantId, SubscriptionTier newTier, BillingPeriod period);
    Task<Subscription> CancelSubscriptionAsync(string tenantId, string reason);
    Task<bool> IsUsageExceededAsync(string tenantId, string resourceName);
    Task IncrementUsageAsync(string tenantId, string resourceName, long count = 1);
    TierConfig GetTierConfig(SubscriptionTier tier);
}
