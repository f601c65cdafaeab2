/*
 * Runs monitor checks against a local HTTP listener, a local TCP listener, a closed port and a
 * ping to the loopback address. It then checks how each outcome maps to a check status and to a
 * stored monitor status, and which monitors count as due. Monitors are inserted straight into the
 * fixture's database under a fresh tenant, and the checks run in a Caller scope for that tenant so
 * only its monitors are picked up. A second test sends an incident on each notification channel
 * and counts the log lines the notification service writes.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.DependencyInjection;
using Orion.Common.Interfaces;
using Orion.Common.Monitoring;
using Orion.Common.Monitoring.Enums;
using Orion.Services.Monitoring;

namespace Orion.Services.Tests;

[Collection(nameof(OrionCollection))]
public class MonitorTests
{
    private readonly OrionFixture _fixture;

    public MonitorTests(OrionFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Binding to port 0 lets the system pick a free loopback port. The listener is stopped at
    /// once, so nothing listens there unless the caller binds the port again.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Active_monitors_are_checked_over_http_tcp_and_ping_with_status_mapped_slowness_degrading_only_success_and_due_ones_rechecked()
    {
        var httpPort = FreePort();
        using var http = new HttpListener { Prefixes = { $"http://127.0.0.1:{httpPort}/" } };
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var context = await http.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                // 850 ms keeps the reply inside the 1 s timeout, so these monitors get an answer
                // rather than timing out.
                if (path.StartsWith("/slow"))
                    await Task.Delay(850);
                context.Response.StatusCode = path switch { "/missing" => 404, "/broken" or "/slow-broken" => 500, _ => 200 };
                context.Response.Close();
            }
        });
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();

        var tenant = "tenant-monitors-" + Guid.NewGuid().ToString("N");
        // Monitors go straight into the database under this test's tenant, with a timeout of 5 s
        // unless one is given.
        async Task<UptimeMonitor> Add(string name, MonitorType type, string url, bool active = true, int timeout = 5) =>
            await _fixture.Db.Monitors.InsertAsync(new UptimeMonitor
            {
                Id = OElite.DbObjectId.NewId(), Name = name, MonitorType = type, Url = url, TimeoutSeconds = timeout, IsActive = active, OwnerTenantId = tenant
            });
        var up = await Add("up", MonitorType.Http, $"http://127.0.0.1:{httpPort}/health");
        var missing = await Add("missing", MonitorType.Http, $"http://127.0.0.1:{httpPort}/missing");
        var broken = await Add("broken", MonitorType.Http, $"http://127.0.0.1:{httpPort}/broken");
        var port = await Add("port", MonitorType.Tcp, $"127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}");
        // Nothing listens on this freshly freed port, so the connection is refused.
        var closed = await Add("closed", MonitorType.Tcp, $"tcp://127.0.0.1:{FreePort()}");
        var ping = await Add("ping", MonitorType.Ping, "ping://127.0.0.1");
        // Past 80% of a 1 s timeout.
        var slow = await Add("slow", MonitorType.Http, $"http://127.0.0.1:{httpPort}/slow", timeout: 1);
        var slowBroken = await Add("slow-broken", MonitorType.Http, $"http://127.0.0.1:{httpPort}/slow-broken", timeout: 1);
        // This monitor is inactive and so is skipped: nine monitors are added, but only eight
        // results come back.
        await Add("paused", MonitorType.Http, $"http://127.0.0.1:{httpPort}/", active: false);

        using var scope = _fixture.Caller(tenant);
        var checks = scope.ServiceProvider.GetRequiredService<IMonitorCheckService>();
        var results = await checks.CheckAllActiveMonitorsAsync(scope.ServiceProvider.GetRequiredService<ITenantContext>());

        Assert.Equal(8, results.Count);
        HealthCheckStatus StatusOf(UptimeMonitor monitor) => results.Single(r => r.MonitorId == monitor.Id).Status;
        // A 404 counts as degraded and a 500 as failed. Slowness turns a success into degraded but
        // leaves a 500 as failed, and a refused TCP connection is a connection error.
        Assert.Equal(
            new[] { HealthCheckStatus.Success, HealthCheckStatus.Degraded, HealthCheckStatus.Failed, HealthCheckStatus.Success, HealthCheckStatus.ConnectionError, HealthCheckStatus.Success, HealthCheckStatus.Degraded, HealthCheckStatus.Failed },
            new[] { up, missing, broken, port, closed, ping, slow, slowBroken }.Select(StatusOf));
        Assert.Equal(404, results.Single(r => r.MonitorId == missing.Id).HttpStatusCode);
        // The stored status maps success to Up and degraded to Degraded, while both failed and
        // connection error map to Down.
        Assert.Equal(
            new[] { MonitorStatus.Up, MonitorStatus.Degraded, MonitorStatus.Down, MonitorStatus.Down, MonitorStatus.Degraded, MonitorStatus.Down },
            new[] { up, missing, broken, closed, slow, slowBroken }.Select(m => _fixture.Db.Monitors.GetAsync(m.Id).Result!.Status));
        up = (await _fixture.Db.Monitors.GetAsync(up.Id))!;
        Assert.NotNull(up.LastCheckedUtc);
        // Every check result is also saved as an uptime check result.
        Assert.All(results, r => Assert.NotNull(_fixture.Db.UptimeCheckResults.GetAsync(r.Id).Result));

        var tenantContext = scope.ServiceProvider.GetRequiredService<ITenantContext>();
        // Just after a full check, nothing is due. Backdating up's last check by one second more
        // than its interval then makes it the only due monitor.
        Assert.Empty(await checks.CheckDueMonitorsAsync(tenantContext));
        up.LastCheckedUtc = DateTime.UtcNow.AddSeconds(-up.IntervalSeconds - 1);
        await _fixture.Db.Monitors.ReplaceAsync(up);
        Assert.Equal(up.Id, Assert.Single(await checks.CheckDueMonitorsAsync(tenantContext)).MonitorId);
        // An unknown monitor id makes a single check throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => checks.CheckMonitorAsync(OElite.DbObjectId.NewId()));
        tcp.Stop();
    }

    [Fact]
    public async Task Incident_is_notified_on_each_channel_and_on_all_configured_channels()
    {
        var notifications = _fixture.Services.GetRequiredService<INotificationService>();
        // The GUID in the title picks this incident's lines out of the log that every test shares.
        var incident = new Incident { Id = OElite.DbObjectId.NewId(), Title = "API down " + Guid.NewGuid().ToString("N"), Status = "Open" };

        foreach (var channel in Enum.GetValues<NotificationChannelType>())
            await notifications.SendIncidentNotificationAsync(incident, channel);
        // After one message per channel, sending to all configured channels adds one more email
        // and no SMS or webhook message, which gives the counts below.
        await notifications.SendIncidentNotificationsAsync(incident);

        var sent = _fixture.Logs.Messages.Where(m => m.Contains(incident.Title)).ToList();
        Assert.Equal(2, sent.Count(m => m.StartsWith("Email notification")));
        Assert.Single(sent, m => m.StartsWith("SMS notification"));
        Assert.Single(sent, m => m.StartsWith("Webhook notification"));
    }
}
