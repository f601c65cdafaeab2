/*
 * Subscription model and its fixed price list: four tiers, two billing periods, the stored
 * subscription, and a static table of monthly and annual prices for each tier.
 */
namespace Orion.Common.Billing;

public enum SubscriptionTier
{
    Free,
    Starter,
    Professional,
    Enterprise
}

public enum BillingPeriod
{
    Monthly,
    Annual
}

public class Subscription : OrionEntity
{
    public SubscriptionTier Tier { get; set; }
    public BillingPeriod BillingPeriod { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime StartDateUtc { get; set; }
    public DateTime ExpiryUtc { get; set; }
    public DateTime? CancelledOnUtc { get; set; }
    public string? CancellationReason { get; set; }
}

public class TierConfig
{
    public SubscriptionTier Tier { get; set; }
    public decimal MonthlyPrice { get; set; }
    public decimal AnnualPrice { get; set; }
}

/// <summary>
/// The price of each subscription tier.
/// </summary>
public static class SubscriptionTierConfig
{
    /// <summary>
    /// Each paid tier's annual price is ten times its monthly one, for example Starter at 29 a
    /// month or 290 a year; Free is 0 for both.
    /// </summary>
    private static readonly Dictionary<SubscriptionTier, TierConfig> Configs = new()
    {
        [SubscriptionTier.Free] = new() { Tier = SubscriptionTier.Free, MonthlyPrice = 0m, AnnualPrice = 0m },
        [SubscriptionTier.Starter] = new() { Tier = SubscriptionTier.Starter, MonthlyPrice = 29m, AnnualPrice = 290m },
        [SubscriptionTier.Professional] = new() { Tier = SubscriptionTier.Professional, MonthlyPrice = 99m, AnnualPrice = 990m },
        [SubscriptionTier.Enterprise] = new() { Tier = SubscriptionTier.Enterprise, MonthlyPrice = 499m, AnnualPrice = 4990m }
    };

    /// <summary>
    /// Uses the dictionary indexer, so a tier value outside the four keys, such as one cast from an
    /// int, throws KeyNotFoundException. Callers get the shared TierConfig instance, so changing
    /// its prices changes them for every later caller.
    /// </summary>
    public static TierConfig GetConfig(SubscriptionTier tier) => Configs[tier];
}
