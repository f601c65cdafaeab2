/*
 * Quota contract with no tenant or user parameters, so the implementation fixes the scope. Can*
 * checks pair with Record* calls that count creations, completions and API calls.
 */
using System.Threading.Tasks;

namespace Orion.Services
{
    public interface IApplicationQuotaService
    {
        Task<bool> CanCreateJobAsync();
        Task<bool> CanCreateWorkflowAsync();
        Task<bool> CanMakeApiCallAsync();
        Task RecordJobCreationAsync();
        Task RecordJobCompletionAsync();
        Task RecordWorkflowCreationAsync();
        Task RecordWorkflowCompletionAsync();
        Task RecordApiCallAsync();
        Task<ApplicationQuotaUsage> GetQuotaUsageAsync();
    }
}
