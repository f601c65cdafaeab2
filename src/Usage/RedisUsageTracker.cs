/*
 * Keeps per-tenant usage counters, limits and daily totals in Redis. Counters live under
 * orion:usage:{tenant}:{resource} and change atomically through INCRBY. The tenant's limits sit
 * under that same prefix as one JSON string, which is why key scans filter the limits key out.
 * Daily figures use a separate key per day, orion:daily:{tenant}:{resource}:{yyyy-MM-dd}, and are
 * summed day by day for a range, while GetUsageMetricsAsync joins counters and limits into one
 * report with percentages.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace Orion.Services.Usage;

/// <summary>
/// Redis-based implementation of usage tracking
/// </summary>
public class RedisUsageTracker : IUsageTracker
{
    private readonly ILogger<RedisUsageTracker> _logger;
    private readonly IConnectionMultiplexer _redis;
    /// <summary>
    /// Fetched once and reused; the multiplexer is also kept because key scans need its servers.
    /// </summary>
    private readonly IDatabase _database;
    private readonly string _usageKeyPrefix = "orion:usage:";
    private readonly string _dailyUsageKeyPrefix = "orion:daily:";

    public RedisUsageTracker(
        ILogger<RedisUsageTracker> logger,
        IConnectionMultiplexer redis)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _redis = redis ?? throw new ArgumentNullException(nameof(redis));
        _database = _redis.GetDatabase();
    }

    public async Task<long> IncrementUsageAsync(string tenantId, string resourceType, long count = 1)
    {
        var key = $"{_usageKeyPrefix}{tenantId}:{resourceType}";
        // INCRBY treats a missing key as 0, so a first call with count 5 returns 5, and concurrent
        // callers each get their own new total.
        var newValue = await _database.StringIncrementAsync(key, count);
        
        _logger.LogDebug(
            "Incremented usage for tenant {TenantId}, resource {ResourceType}: {Count}",
            tenantId, resourceType, newValue);
            
        return newValue;
    }

    public async Task<long> GetUsageAsync(string tenantId, string resourceType)
    {
        var key = $"{_usageKeyPrefix}{tenantId}:{resourceType}";
        var value = await _database.StringGetAsync(key);
        
        // A missing counter reads as 0.
        return value.IsNullOrEmpty ? 0 : (long)value;
    }

    public async Task<Dictionary<string, long>> GetAllUsageAsync(string tenantId)
    {
        var keys = FindUsageKeys(tenantId);
        
        var usage = new Dictionary<string, long>();
        
        foreach (var key in keys)
        {
            // Keys look like orion:usage:t1:jobs, so after splitting on ':' index 3 is the
            // resource name, here jobs; a key reported by more than one server just rewrites its
            // own entry.
            var resourceType = key.ToString().Split(':')[3]; // Extract resource type from key
            var value = await _database.StringGetAsync(key);
            usage[resourceType] = value.IsNullOrEmpty ? 0 : (long)value;
        }
        
        return usage;
    }

    public async Task ResetUsageAsync(string tenantId)
    {
        // Only counter keys are deleted; the limits key and the daily keys remain, and the logged
        // count is the number of keys found.
        var keys = FindUsageKeys(tenantId);
        
        if (keys.Any())
        {
            await _database.KeyDeleteAsync(keys.ToArray());
            _logger.LogInformation(
                "Reset usage counters for tenant {TenantId} ({Count} keys)",
                tenantId, keys.Count);
        }
    }

    /// <summary>
    /// The tenant's usage counter keys on the server; the limits key holds JSON, not a counter.
    /// </summary>
    private List<RedisKey> FindUsageKeys(string tenantId) =>
        _redis.GetServers()
            .SelectMany(server => server.Keys(_database.Database, $"{_usageKeyPrefix}{tenantId}:*"))
            .Where(key => key != $"{_usageKeyPrefix}{tenantId}:limits")
            .ToList();

    public async Task SetLimitsAsync(string tenantId, Dictionary<string, long> limits)
    {
        var key = $"{_usageKeyPrefix}{tenantId}:limits";
        var serialized = JsonSerializer.Serialize(limits);
        // Each call replaces the whole dictionary and restarts its 365-day expiry.
        await _database.StringSetAsync(key, serialized, TimeSpan.FromDays(365));
        
        _logger.LogInformation("Set usage limits for tenant {TenantId}", tenantId);
    }

    public async Task<Dictionary<string, long>> GetLimitsAsync(string tenantId)
    {
        var key = $"{_usageKeyPrefix}{tenantId}:limits";
        var value = await _database.StringGetAsync(key);
        
        if (value.IsNullOrEmpty)
        {
            return new Dictionary<string, long>();
        }
        
        // A stored JSON null deserialises to null and is returned as an empty dictionary, the same
        // as a missing key.
        return JsonSerializer.Deserialize<Dictionary<string, long>>(value.ToString()) 
            ?? new Dictionary<string, long>();
    }

    public async Task<bool> IsLimitExceededAsync(string tenantId, string resourceType, long currentUsage)
    {
        var limits = await GetLimitsAsync(tenantId);

        // A resource without a limit is never exceeded.
        if (!limits.TryGetValue(resourceType, out var limit))
        {
            return false; // No limit set
        }
        
        // Reaching the limit counts as exceeded, so with limit 100 a usage of 100 returns true;
        // the usage is passed in, not read from Redis here.
        return currentUsage >= limit;
    }

    public async Task RecordDailyUsageAsync(string tenantId, string resourceType, long count, DateTime date)
    {
        var dateKey = date.ToString("yyyy-MM-dd");
        var key = $"{_dailyUsageKeyPrefix}{tenantId}:{resourceType}:{dateKey}";
        
        // SET replaces the day's value rather than adding to it, so the last call for a day wins.
        await _database.StringSetAsync(key, count, TimeSpan.FromDays(365));
    }

    public async Task<long> GetUsageInRangeAsync(string tenantId, string resourceType, DateTime startDate, DateTime endDate)
    {
        long total = 0;
        var currentDate = startDate.Date;
        
        // Both days are included and times of day are dropped: 1 to 3 March reads three keys, one
        // GET each, and a start after the end returns 0. Missing days add nothing.
        while (currentDate <= endDate.Date)
        {
            var dateKey = currentDate.ToString("yyyy-MM-dd");
            var key = $"{_dailyUsageKeyPrefix}{tenantId}:{resourceType}:{dateKey}";
            var value = await _database.StringGetAsync(key);
            
            if (!value.IsNullOrEmpty)
            {
                total += (long)value;
            }
            
            currentDate = currentDate.AddDays(1);
        }
        
        return total;
    }

    public async Task<UsageMetrics> GetUsageMetricsAsync(string tenantId)
    {
        var allUsage = await GetAllUsageAsync(tenantId);
        var limits = await GetLimitsAsync(tenantId);
        
        var metrics = new UsageMetrics
        {
            TenantId = tenantId,
            CurrentUsage = allUsage,
            Limits = limits,
            GeneratedAt = DateTime.UtcNow
        };
        
        // Calculate usage percentages
        foreach (var limit in limits)
        {
            // Only resources that have both a positive limit and a counter get a percentage: usage
            // 50 of limit 200 gives 25, and usage above the limit gives more than 100.
            if (allUsage.TryGetValue(limit.Key, out var usage) && limit.Value > 0)
            {
                metrics.UsagePercentage[limit.Key] = (double)usage / limit.Value * 100;
            }
        }
        
        return metrics;
    }
}

/// <summary>
/// Usage metrics for a tenant
/// </summary>
public class UsageMetrics
{
    public string TenantId { get; set; } = string.Empty;
    public Dictionary<string, long> CurrentUsage { get; set; } = new();
    public Dictionary<string, long> Limits { get; set; } = new();
    public Dictionary<string, double> UsagePercentage { get; set; } = new();
    public DateTime GeneratedAt { get; set; }
}
