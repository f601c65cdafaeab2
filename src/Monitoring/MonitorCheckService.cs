/*
 * Runs uptime checks for stored monitors and records their outcomes. CheckMonitorAsync loads one
 * monitor and runs ExecuteCheckWithRetryAsync, which repeats ExecuteCheckAsync until it gets a
 * Success or has made three attempts. It then saves the result and writes the derived status and
 * check time back to the monitor. ExecuteCheckAsync picks the HTTP, TCP or ping probe by monitor
 * type, and each probe fills a fresh result and stops the shared stopwatch once its outcome is
 * known. The two batch methods call CheckMonitorAsync one monitor at a time, and
 * CheckDueMonitorsAsync uses the LastCheckedUtc written after each check to decide which monitors
 * are due.
 */
using Microsoft.Extensions.Logging;
using OElite.Restme.MongoDb;
using Orion.Common.Monitoring;
using Orion.Common.Monitoring.Enums;
using Orion.Data;
using Orion.Data.Extensions;
using Orion.Data.Interfaces;

namespace Orion.Services.Monitoring;

/// <summary>
///     Service for executing monitor checks
/// </summary>
public class MonitorCheckService : OElite.IOEliteService, IMonitorCheckService
{
    /// <summary>
    /// Every HTTP check this instance runs shares this one client. Its own timeout sits above each
    /// per-monitor cancellation token, so the effective limit for a check is whichever of the two
    /// is shorter.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly OrionDbCentre _dbCentre;
    private readonly ILogger<MonitorCheckService> _logger;
    private readonly IMonitorRepository _monitorRepository;

    /// <summary>
    ///     Initializes a new instance of the <see cref="MonitorCheckService"/> class
    /// </summary>
    /// <param name="monitorRepository">Monitor repository</param>
    /// <param name="dbCentre">Database centre</param>
    /// <param name="logger">Logger</param>
    public MonitorCheckService(
        IMonitorRepository monitorRepository,
        OrionDbCentre dbCentre,
        ILogger<MonitorCheckService> logger)
    {
        _monitorRepository = monitorRepository;
        _dbCentre = dbCentre;
        _logger = logger;
        // A monitor whose TimeoutSeconds is above 300 is still cut off at 300 seconds. It then
        // ends in the same TaskCanceledException branch as the per-monitor timeout.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(300) // Max 5 minutes
        };
    }

    /// <inheritdoc />
    public async Task<UptimeCheckResult> CheckMonitorAsync(OElite.DbObjectId monitorId)
    {
        try
        {
            // A missing monitor throws instead of returning a result, so the batch methods log it
            // and leave it out of their collections.
            var monitor = await _monitorRepository.GetByIdAsync(monitorId);
            if (monitor == null)
            {
                _logger.LogWarning("Monitor not found: {MonitorId}", monitorId);
                throw new InvalidOperationException($"Monitor not found: {monitorId}");
            }

            _logger.LogInformation(
                "Executing check for monitor: {MonitorId} ({Name}) - Type: {Type}",
                monitor.Id,
                monitor.Name,
                monitor.MonitorType);

            // The save and the monitor update both log and swallow their own errors, so a failed
            // write still returns the check result to the caller.
            var checkResult = await ExecuteCheckWithRetryAsync(monitor);
            await SaveCheckResultAsync(checkResult);

            // Update monitor status
            await UpdateMonitorStatusAsync(monitor, checkResult);

            _logger.LogInformation(
                "Check completed for monitor: {MonitorId} - Status: {Status}, Response Time: {ResponseTime}ms",
                monitor.Id,
                checkResult.Status,
                checkResult.ResponseTimeMs);

            return checkResult;
        }
        catch (Exception ex)
        {
            // The exception is rethrown after logging, so a batch caller catches it again and logs
            // it a second time under its own message.
            _logger.LogError(ex, "Error executing check for monitor: {MonitorId}", monitorId);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<UptimeCheckResultCollection> CheckAllActiveMonitorsAsync(Orion.Common.Interfaces.ITenantContext tenantContext)
    {
        try
        {
            var monitors = await _monitorRepository.GetActiveMonitorsAsync(tenantContext, 1000);

            _logger.LogInformation(
                "Checking {Count} active monitors for tenant: {TenantId}",
                monitors.Count,
                tenantContext.CurrentTenantId);

            var results = new UptimeCheckResultCollection();

            // Monitors are checked one after another, not in parallel, so a pass takes roughly the
            // sum of every check's time including retry delays. A monitor that throws is logged
            // and omitted without stopping the loop.
            foreach (var monitor in monitors)
            {
                try
                {
                    var result = await CheckMonitorAsync(monitor.Id);
                    results.Add(result);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to check monitor: {MonitorId}", monitor.Id);
                }
            }

            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking active monitors");
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<UptimeCheckResultCollection> CheckDueMonitorsAsync(Orion.Common.Interfaces.ITenantContext tenantContext)
    {
        try
        {
            var monitors = await _monitorRepository.GetActiveMonitorsAsync(tenantContext, 1000);
            var now = DateTime.UtcNow;
            // A monitor is due when it has never been checked, or when its last check plus its
            // interval has passed. For example, last checked at 12:00:00 UTC with IntervalSeconds
            // 60 makes it due from 12:01:00 onward, and an interval of zero makes it due on every
            // pass.
            var dueMonitors = monitors
                .Where(m => !m.LastCheckedUtc.HasValue ||
                           m.LastCheckedUtc.Value.AddSeconds(m.IntervalSeconds) <= now)
                .ToList();

            _logger.LogInformation(
                "Found {Count} monitors due for checking (out of {Total} active)",
                dueMonitors.Count,
                monitors.Count);

            var results = new UptimeCheckResultCollection();

            // As in CheckAllActiveMonitorsAsync, checks run sequentially and a monitor whose check
            // throws is logged and left out of the results.
            foreach (var monitor in dueMonitors)
            {
                try
                {
                    var result = await CheckMonitorAsync(monitor.Id);
                    results.Add(result);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to check monitor: {MonitorId}", monitor.Id);
                }
            }

            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking due monitors");
            throw;
        }
    }

    /// <summary>
    ///     Executes a check with retry logic (up to 3 attempts with exponential backoff)
    /// </summary>
    /// <param name="monitor">Monitor to check</param>
    /// <returns>Check result</returns>
    private async Task<UptimeCheckResult> ExecuteCheckWithRetryAsync(UptimeMonitor monitor)
    {
        const int maxRetries = 3;
        var retryDelays = new[] { 1000, 2000, 4000 }; // 1s, 2s, 4s

        UptimeCheckResult? lastResult = null;

        // Any status other than Success, including Degraded and Timeout, triggers another attempt.
        // After failures on attempts one and two the loop waits 1000 ms and then 2000 ms, and a
        // third failure returns at once, so retries add at most 3 seconds of waiting.
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                lastResult = await ExecuteCheckAsync(monitor);
                if (lastResult.Status == HealthCheckStatus.Success)
                {
                    return lastResult;
                }

                // The last unsuccessful result is returned unchanged, so the stored status and
                // timing are those of the final attempt.
                if (attempt == maxRetries - 1)
                {
                    _logger.LogWarning(
                        "Monitor check failed after {Attempts} attempts: {MonitorId}",
                        maxRetries,
                        monitor.Id);
                    return lastResult;
                }

                _logger.LogInformation(
                    "Monitor check failed (attempt {Attempt}/{Max}), retrying in {Delay}ms: {MonitorId}",
                    attempt + 1,
                    maxRetries,
                    retryDelays[attempt],
                    monitor.Id);

                await Task.Delay(retryDelays[attempt]);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Exception during monitor check (attempt {Attempt}/{Max}): {MonitorId}",
                    attempt + 1,
                    maxRetries,
                    monitor.Id);

                if (attempt == maxRetries - 1)
                {
                    // If the third attempt throws, the exception message is turned into an Unknown
                    // result with zero response time instead of being rethrown.
                    return new UptimeCheckResult
                    {
                        Id = OElite.DbObjectId.NewId(),
                        MonitorId = monitor.Id,
                        CheckedAtUtc = DateTime.UtcNow,
                        Status = HealthCheckStatus.Unknown,
                        ResponseTimeMs = 0,
                        ErrorMessage = ex.Message,
                        OwnerTenantId = monitor.OwnerTenantId,
                        OwnerApplicationId = monitor.OwnerApplicationId
                    };
                }

                await Task.Delay(retryDelays[attempt]);
            }
        }

        // Every branch of the loop returns on its last attempt, so this line is reached only when
        // maxRetries is zero or below, and then it throws.
        return lastResult ?? throw new InvalidOperationException("Check result was null after retries");
    }

    /// <summary>
    ///     Executes a single check based on monitor type
    /// </summary>
    /// <param name="monitor">Monitor to check</param>
    /// <returns>Check result</returns>
    private async Task<UptimeCheckResult> ExecuteCheckAsync(UptimeMonitor monitor)
    {
        // The stopwatch starts before dispatch and is passed to the probe, so the measured time
        // includes probe setup such as URL parsing as well as the network call.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Monitor types other than Http, Https, Tcp and Ping throw NotSupportedException, and
            // the catch below turns that into an Unknown result.
            return monitor.MonitorType switch
            {
                MonitorType.Http or MonitorType.Https => await ExecuteHttpCheckAsync(monitor, stopwatch),
                MonitorType.Tcp => await ExecuteTcpCheckAsync(monitor, stopwatch),
                MonitorType.Ping => await ExecutePingCheckAsync(monitor, stopwatch),
                _ => throw new NotSupportedException($"Monitor type {monitor.MonitorType} is not supported")
            };
        }
        catch (Exception ex)
        {
            // Any exception a probe lets escape becomes an Unknown result carrying the time
            // elapsed so far. This is how this method returns a result instead of throwing for
            // failures raised inside the try.
            stopwatch.Stop();
            _logger.LogError(ex, "Check execution failed for monitor: {MonitorId}", monitor.Id);

            return new UptimeCheckResult
            {
                Id = OElite.DbObjectId.NewId(),
                MonitorId = monitor.Id,
                CheckedAtUtc = DateTime.UtcNow,
                Status = HealthCheckStatus.Unknown,
                ResponseTimeMs = stopwatch.ElapsedMilliseconds,
                ErrorMessage = ex.Message,
                OwnerTenantId = monitor.OwnerTenantId,
                OwnerApplicationId = monitor.OwnerApplicationId
            };
        }
    }

    /// <summary>
    ///     Executes an HTTP/HTTPS check
    /// </summary>
    /// <param name="monitor">Monitor to check</param>
    /// <param name="stopwatch">Stopwatch for timing</param>
    /// <returns>Check result</returns>
    private async Task<UptimeCheckResult> ExecuteHttpCheckAsync(UptimeMonitor monitor, System.Diagnostics.Stopwatch stopwatch)
    {
        // CheckedAtUtc is stamped before the request is sent, so it marks when this attempt began,
        // and UpdateMonitorStatusAsync later copies it to LastCheckedUtc.
        var result = new UptimeCheckResult
        {
            Id = OElite.DbObjectId.NewId(),
            MonitorId = monitor.Id,
            CheckedAtUtc = DateTime.UtcNow,
            OwnerTenantId = monitor.OwnerTenantId,
            OwnerApplicationId = monitor.OwnerApplicationId
        };

        try
        {
            // The token cancels the request once the monitor's TimeoutSeconds has passed, and that
            // cancellation is reported as Timeout in the catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(monitor.TimeoutSeconds));
            using var request = new HttpRequestMessage(HttpMethod.Get, monitor.Url);

            using var response = await _httpClient.SendAsync(request, cts.Token);
            stopwatch.Stop();

            result.ResponseTimeMs = stopwatch.ElapsedMilliseconds;
            result.HttpStatusCode = (int)response.StatusCode;

            // The status code decides the outcome: 200 to 299 is Success, 400 to 499 is Degraded,
            // and every other code, 5xx included, is Failed.
            if (response.IsSuccessStatusCode)
            {
                result.Status = HealthCheckStatus.Success;
            }
            else if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
            {
                result.Status = HealthCheckStatus.Degraded;
                result.ErrorMessage = $"HTTP {response.StatusCode}: {response.ReasonPhrase}";
            }
            else
            {
                result.Status = HealthCheckStatus.Failed;
                result.ErrorMessage = $"HTTP {response.StatusCode}: {response.ReasonPhrase}";
            }

            // Check if a successful response is slow (degraded if > 80% of timeout)
            if (result.Status == HealthCheckStatus.Success && result.ResponseTimeMs > monitor.TimeoutSeconds * 1000 * 0.8)
            {
                result.Status = HealthCheckStatus.Degraded;
                result.Details["SlowResponse"] = true;
            }
        }
        catch (TaskCanceledException)
        {
            // This branch is reached both when the monitor's token fires and when the client's
            // 300-second timeout elapses. The message always quotes the monitor's TimeoutSeconds.
            stopwatch.Stop();
            result.ResponseTimeMs = stopwatch.ElapsedMilliseconds;
            result.Status = HealthCheckStatus.Timeout;
            result.ErrorMessage = $"Request timed out after {monitor.TimeoutSeconds} seconds";
        }
        catch (HttpRequestException ex)
        {
            // Failures surfaced by HttpClient as HttpRequestException, such as a refused
            // connection or a name that cannot be resolved, are all reported as ConnectionError.
            stopwatch.Stop();
            result.ResponseTimeMs = stopwatch.ElapsedMilliseconds;
            result.Status = HealthCheckStatus.ConnectionError;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    ///     Executes a TCP check
    /// </summary>
    /// <param name="monitor">Monitor to check</param>
    /// <param name="stopwatch">Stopwatch for timing</param>
    /// <returns>Check result</returns>
    private async Task<UptimeCheckResult> ExecuteTcpCheckAsync(UptimeMonitor monitor, System.Diagnostics.Stopwatch stopwatch)
    {
        var result = new UptimeCheckResult
        {
            Id = OElite.DbObjectId.NewId(),
            MonitorId = monitor.Id,
            CheckedAtUtc = DateTime.UtcNow,
            OwnerTenantId = monitor.OwnerTenantId,
            OwnerApplicationId = monitor.OwnerApplicationId
        };

        try
        {
            // Parse URL for host and port (format: tcp://host:port or host:port)
            var uri = new Uri(monitor.Url.StartsWith("tcp://") ? monitor.Url : $"tcp://{monitor.Url}");
            var host = uri.Host;
            // Uri reports port -1 for the unregistered tcp scheme when no port is written, so an
            // address without a port falls back to 80.
            var port = uri.Port > 0 ? uri.Port : 80; // Default to port 80

            using var tcpClient = new System.Net.Sockets.TcpClient();
            var connectTask = tcpClient.ConnectAsync(host, port);
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(monitor.TimeoutSeconds));

            // Whichever of the connect and the delay finishes first decides the outcome, and the
            // stopwatch stops as soon as either completes.
            var completedTask = await Task.WhenAny(connectTask, timeoutTask);
            stopwatch.Stop();
            result.ResponseTimeMs = stopwatch.ElapsedMilliseconds;

            if (completedTask == connectTask)
            {
                // WhenAny does not rethrow a faulted connect, so a refused connection arrives here
                // with Connected false and is reported without the underlying error text.
                if (tcpClient.Connected)
                {
                    result.Status = HealthCheckStatus.Success;
                    result.Details["Host"] = host;
                    result.Details["Port"] = port;
                }
                else
                {
                    result.Status = HealthCheckStatus.ConnectionError;
                    result.ErrorMessage = $"Failed to connect to {host}:{port}";
                }
            }
            else
            {
                result.Status = HealthCheckStatus.Timeout;
                result.ErrorMessage = $"TCP connection timed out after {monitor.TimeoutSeconds} seconds";
            }
        }
        catch (Exception ex)
        {
            // Exceptions raised here, such as a URL that Uri cannot parse, are reported as
            // ConnectionError.
            stopwatch.Stop();
            result.ResponseTimeMs = stopwatch.ElapsedMilliseconds;
            result.Status = HealthCheckStatus.ConnectionError;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    ///     Executes a ping (ICMP) check
    /// </summary>
    /// <param name="monitor">Monitor to check</param>
    /// <param name="stopwatch">Stopwatch for timing</param>
    /// <returns>Check result</returns>
    private async Task<UptimeCheckResult> ExecutePingCheckAsync(UptimeMonitor monitor, System.Diagnostics.Stopwatch stopwatch)
    {
        var result = new UptimeCheckResult
        {
            Id = OElite.DbObjectId.NewId(),
            MonitorId = monitor.Id,
            CheckedAtUtc = DateTime.UtcNow,
            OwnerTenantId = monitor.OwnerTenantId,
            OwnerApplicationId = monitor.OwnerApplicationId
        };

        try
        {
            // Parse URL for host (format: ping://host or host)
            var host = monitor.Url
                .Replace("ping://", "")
                .Replace("http://", "")
                .Replace("https://", "")
                .Split('/')[0]
                .Split(':')[0];

            using var ping = new System.Net.NetworkInformation.Ping();
            // SendPingAsync takes its timeout in milliseconds, so TimeoutSeconds 5 becomes 5000.
            var reply = await ping.SendPingAsync(host, monitor.TimeoutSeconds * 1000);
            stopwatch.Stop();

            if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
            {
                result.Status = HealthCheckStatus.Success;
                // A successful reply reports the ping's own round-trip time instead of the
                // stopwatch, while the other outcomes use the stopwatch.
                result.ResponseTimeMs = reply.RoundtripTime;
                result.Details["TTL"] = reply.Options?.Ttl ?? 0;
                result.Details["BufferSize"] = reply.Buffer?.Length ?? 0;
            }
            else if (reply.Status == System.Net.NetworkInformation.IPStatus.TimedOut)
            {
                result.Status = HealthCheckStatus.Timeout;
                result.ResponseTimeMs = stopwatch.ElapsedMilliseconds;
                result.ErrorMessage = "Ping request timed out";
            }
            else
            {
                result.Status = HealthCheckStatus.Failed;
                result.ResponseTimeMs = stopwatch.ElapsedMilliseconds;
                result.ErrorMessage = $"Ping failed: {reply.Status}";
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            result.ResponseTimeMs = stopwatch.ElapsedMilliseconds;
            // Unlike the TCP probe, exceptions from host parsing or SendPingAsync are reported
            // here as Unknown, not ConnectionError.
            result.Status = HealthCheckStatus.Unknown;
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    ///     Saves check result to database
    /// </summary>
    /// <param name="result">Check result to save</param>
    private async Task SaveCheckResultAsync(UptimeCheckResult result)
    {
        try
        {
            // Errors are logged and swallowed, so a failed save does not stop the monitor update
            // that CheckMonitorAsync runs next.
            await _dbCentre.UptimeCheckResults.ReplaceAsync(result, true);
            _logger.LogDebug(
                "Saved check result: {ResultId} for monitor: {MonitorId}",
                result.Id,
                result.MonitorId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save check result for monitor: {MonitorId}", result.MonitorId);
        }
    }

    /// <summary>
    ///     Updates monitor status based on check result
    /// </summary>
    /// <param name="monitor">Monitor to update</param>
    /// <param name="checkResult">Latest check result</param>
    private async Task UpdateMonitorStatusAsync(UptimeMonitor monitor, UptimeCheckResult checkResult)
    {
        try
        {
            // Success maps to Up and Degraded stays Degraded. Every listed failure kind, Unknown
            // included, maps to Down, and only unlisted status values fall through to
            // MonitorStatus.Unknown.
            monitor.Status = checkResult.Status switch
            {
                HealthCheckStatus.Success => MonitorStatus.Up,
                HealthCheckStatus.Degraded => MonitorStatus.Degraded,
                HealthCheckStatus.Timeout => MonitorStatus.Down,
                HealthCheckStatus.Failed => MonitorStatus.Down,
                HealthCheckStatus.Unknown => MonitorStatus.Down,
                HealthCheckStatus.ConnectionError => MonitorStatus.Down,
                HealthCheckStatus.SslError => MonitorStatus.Down,
                HealthCheckStatus.DnsError => MonitorStatus.Down,
                _ => MonitorStatus.Unknown
            };

            // CheckDueMonitorsAsync reads this value. Because it is taken from the result, the
            // next due time counts from the start of the final attempt, not from when retrying
            // ended.
            monitor.LastCheckedUtc = checkResult.CheckedAtUtc;
            monitor.UpdatedOnUtc = DateTime.UtcNow;

            await _monitorRepository.UpdateAsync(monitor);

            _logger.LogDebug(
                "Updated monitor status: {MonitorId} - {Status}",
                monitor.Id,
                monitor.Status);
        }
        catch (Exception ex)
        {
            // A failed update is only logged, so CheckMonitorAsync still returns the check result
            // normally.
            _logger.LogError(ex, "Failed to update monitor status: {MonitorId}", monitor.Id);
        }
    }
}
