/*
 * Names five strategies for choosing among workers.
 */
namespace Orion.Services.WorkerPool;

public enum LoadBalancingStrategy
{
    RoundRobin,
    LeastRecentlyUsed,
    Random,
    LoadBased,
    WeightedPerformance
}
