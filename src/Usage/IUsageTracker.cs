using OElite;
using System.Threading.Tasks;

namespace Orion.Services.Usage;

/// <summary>
/// Service for tracking and enforcing usage limits
/// </summary>
public interface IUsageTracker
{
    /// <summary>Increment usage for a tenant.</summary>
    Task<long> IncrementUsageAsync(string tenantId, string resourceType, long count = 1);

    /// <summary>Get current usage for a tenant.</summary>
    Task<long> GetUsageAsync(string tenantId, string resourceType);

    /// <summary>Get all usage metrics for a tenant.</summary>
    Task<Dictionary<string, long>> GetAllUsageAsync(string tenantId);

    /// <summary>Reset usage counters for a tenant.</summary>
    Task ResetUsageAsync(string tenantId);

    /// <summary>Set usage limits for a tenant.</summary>
    Task SetLimitsAsync(string tenantId, Dictionary<string, long> limits);

    /// <summary>Get usage limits for a tenant.</summary>
    Task<Dictionary<string, long>> GetLimitsAsync(string tenantId);

    /// <summary>Check if usage is within limits.</summary>
    Task<bool> IsLimitExceededAsync(string tenantId, string resourceType, long currentUsage);

    /// <summary>Record daily usage metrics.</summary>
    Task RecordDailyUsageAsync(string tenantId, string resourceType, long count, DateTime date);

    /// <summary>Get usage for a date range.</summary>
    Task<long> GetUsageInRangeAsync(string tenantId, string resourceType, DateTime startDate, DateTime endDate);

    /// <summary>Get comprehensive usage metrics.</summary>
    Task<UsageMetrics> GetUsageMetricsAsync(string tenantId);
}
