using System;
using System.Threading.Tasks;

namespace Orion.Services.Interfaces
{
    /// <summary>
    /// Backend for storing and retrieving job/workflow results
    /// </summary>
    public interface IResultBackend
    {
        /// <summary>
        /// Store job or workflow result
        /// </summary>
        Task StoreResultAsync(string jobId, object result, TimeSpan? ttl = null, CancellationToken ct = default);

        /// <summary>
        /// Retrieve job or workflow result
        /// </summary>
        Task<T?> GetResultAsync<T>(string jobId, CancellationToken ct = default);

        /// <summary>
        /// Delete result
        /// </summary>
        Task<bool> DeleteResultAsync(string jobId, CancellationToken ct = default);

        /// <summary>
        /// Cleanup expired results
        /// </summary>
        Task CleanupExpiredResultsAsync(CancellationToken ct = default);
    }
}
