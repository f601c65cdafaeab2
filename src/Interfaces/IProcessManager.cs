/*
 * Contract for tracking processes started under a job or a workflow, with both parents optional.
 * Processes are created, started, completed with an optional exit code, failed or killed, and
 * report health or resource usage where either figure may be absent. Running processes are listed
 * in pages, and CleanupOldProcessesAsync works on processes older than a cutoff, optionally only
 * certain statuses, and returns a count.
 */
using OElite;
using Orion.Common.Processes;
using Orion.Common.Processes.Enums;

namespace Orion.Services.Interfaces;

public interface IProcessManager : IOEliteService
{
    Task<OrionProcess> CreateProcessAsync(
        string processType,
        DbObjectId? parentJobId = null,
        DbObjectId? parentWorkflowId = null
    );

    Task<bool> UpdateProcessAsync(OrionProcess process);
    Task<bool> StartProcessAsync(DbObjectId processId);
    Task<bool> CompleteProcessAsync(DbObjectId processId, int? exitCode = null);
    Task<bool> FailProcessAsync(DbObjectId processId, string errorMessage);
    Task<bool> KillProcessAsync(DbObjectId processId);

    Task<OrionProcessCollection> GetRunningProcessesAsync(
        int pageNumber = 1,
        int pageSize = 50
    );

    Task<OrionProcess?> GetProcessAsync(DbObjectId processId);
    Task<bool> UpdateHealthStatusAsync(DbObjectId processId, bool isHealthy);

    Task<bool> UpdateResourceUsageAsync(
        DbObjectId processId,
        long? memoryUsageBytes,
        double? cpuUsagePercent
    );

    Task<long> CleanupOldProcessesAsync(
        DateTime olderThanUtc,
        List<ProcessStatus>? statusesToClean = null
    );
}
