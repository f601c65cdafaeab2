/*
 * Declares worker-pool bookkeeping: registering and unregistering workers by id, listing active
 * workers, picking the next available worker for a queue, assigning a job to a worker, and
 * updating a worker's health status.
 */
namespace Orion.Services.Interfaces;

/// <summary>
/// Worker pool service for managing worker processes and job distribution
/// </summary>
public interface IWorkerPool
{
    Task RegisterWorkerAsync(Orion.Common.Workers.WorkerRegistration registration, CancellationToken ct = default);
    Task UnregisterWorkerAsync(string workerId, CancellationToken ct = default);
    /// <summary>
    /// Callers may omit queueName, in which case null is passed.
    /// </summary>
    Task<List<Orion.Common.Workers.WorkerInfo>> GetActiveWorkersAsync(string queueName = null, CancellationToken ct = default);
    Task<Orion.Common.Workers.WorkerInfo> GetNextAvailableWorkerAsync(string queueName, CancellationToken ct = default);
    Task AssignJobToWorkerAsync(string jobId, string workerId, CancellationToken ct = default);
    Task UpdateWorkerHealthAsync(string workerId, Orion.Common.Workers.WorkerHealthStatus status, CancellationToken ct = default);
}
