/*
 * Keeps string values in the default Redis database under caller-chosen keys, each with an expiry.
 */
using StackExchange.Redis;

namespace Orion.Services.WorkflowParsing;

public class RedisWorkflowDslCache : IWorkflowDslCache
{
    private readonly IDatabase _database;

    public RedisWorkflowDslCache(IConnectionMultiplexer redis)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _database = redis.GetDatabase();
    }

    public async Task<string?> GetAsync(string key)
    {
        var value = await _database.StringGetAsync(key);
        // An empty stored string reads as a miss, the same as a missing key.
        return value.IsNullOrEmpty ? null : value.ToString();
    }

    public Task SetAsync(string key, string value, TimeSpan expiration) => _database.StringSetAsync(key, value, expiration);
}
