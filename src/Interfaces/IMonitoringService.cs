/*
 * Monitoring contract where every call can be cancelled. It gives overall and per-queue
 * statistics, health, job metrics paged over a time range, performance figures, active alerts, a
 * threshold check, and metrics as a string for Prometheus.
 */
using OElite;
using Orion.Common.Monitoring.DataObjects;

using System.Threading.Tasks;

namespace Orion.Services.Interfaces;

public interface IMonitoringService : IOEliteService
{
    Task<OrchestratorStats> GetStatsAsync(CancellationToken ct = default);
    Task<QueueStatsCollection> GetQueueStatsAsync(CancellationToken ct = default);
    Task<HealthStatus> GetHealthStatusAsync(CancellationToken ct = default);
    Task<JobMetricsCollection> GetJobMetricsAsync(DateTime from, DateTime to, int pageNumber = 1, int pageSize = 50, CancellationToken ct = default);
    Task<string> GetPrometheusMetricsAsync(CancellationToken ct = default);
    Task<PerformanceMetrics> GetPerformanceMetricsAsync(CancellationToken ct = default);
    Task<AlertCollection> GetActiveAlertsAsync(CancellationToken ct = default);
    Task<bool> CheckAlertThresholdsAsync(CancellationToken ct = default);
}
