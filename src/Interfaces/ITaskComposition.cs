using System.Threading.Tasks;
using Orion.Common.Jobs;
using System.Collections.Generic;
using System.Threading;

namespace Orion.Services.Interfaces
{
    /// <summary>
    /// Interface for job composition (Chains, Groups, Chords)
    /// </summary>
    public interface ITaskComposition
    {
        /// <summary>
        /// Execute jobs sequentially (Chain)
        /// </summary>
        Task<string> ExecuteChainAsync(IEnumerable<IJob> jobs, CancellationToken ct = default);

        /// <summary>
        /// Execute jobs in parallel (Group)
        /// </summary>
        Task<string> ExecuteGroupAsync(IEnumerable<IJob> jobs, CancellationToken ct = default);

        /// <summary>
        /// Execute a group of jobs and then a callback job (Chord)
        /// </summary>
        Task<string> ExecuteChordAsync(IEnumerable<IJob> jobs, IJob callback, CancellationToken ct = default);
    }
}
