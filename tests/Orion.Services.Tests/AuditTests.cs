/*
 * Exercises the audit service through per-caller service scopes from a shared xUnit collection
 * fixture, whose Caller builds a scope for a tenant, an optional user and an admin flag. The tests
 * check tenant isolation and that stored fields are encrypted while service reads decrypt them.
 * They also cover paging, who may update or delete a log, and the bounds of archiving and
 * retention. Each test uses tenant names of its own because the fixture and its store are shared.
 * Raw reads through the fixture's Db bypass the service to show what is stored.
 */
using Microsoft.Extensions.DependencyInjection;
using Orion.Common.Audit;
using Orion.Services.Interfaces;
using Orion.Services.Models;

namespace Orion.Services.Tests;

[Collection(nameof(OrionCollection))]
public class AuditTests
{
    private readonly OrionFixture _fixture;

    public AuditTests(OrionFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Resolving from the given scope gives the service that caller's tenant and user.
    /// </summary>
    private static IAuditService Audit(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<IAuditService>();

    [Fact]
    public async Task Audit_event_is_read_back_by_entity_for_its_tenant_only_decrypted_while_stored_encrypted()
    {
        using (var scope = _fixture.Caller("tenant-audit-a", "user-1"))
        {
            await Audit(scope).LogAuditEventAsync(new AuditEvent
            {
                EventType = "Updated", ResourceType = "Order", ResourceId = "o-1", Action = "Update", Details = "card 4111"
            });

            var logs = await Audit(scope).GetByEntityAsync("Order", "o-1");
            var log = Assert.Single(logs);
            Assert.Equal("tenant-audit-a", log.OwnerTenantId.ToString());
            Assert.Equal("user-1", log.UserId);
            // No namespace was set on the event, so "default" was filled in on write.
            Assert.Equal("default", log.Namespace);
            Assert.Equal("card 4111", log.Details);
            // Reading the raw store shows Details held encrypted, while the service read above
            // returned it decrypted.
            Assert.DoesNotContain("4111", (await _fixture.Db.AuditLogs.GetAsync(log.Id))!.Details);
        }

        using (var other = _fixture.Caller("tenant-audit-b"))
        {
            Assert.Empty(await Audit(other).GetByEntityAsync("Order", "o-1"));
        }
    }

    [Fact]
    public async Task Security_events_and_created_logs_are_stored_encrypted_and_read_back_decrypted_and_paged_within_the_tenant()
    {
        using var scope = _fixture.Caller("tenant-audit-pages", "user-2");
        var audit = Audit(scope);
        await audit.LogSecurityEventAsync(new SecurityEvent { EventType = "LoginFailed", Description = "bad password", IpAddress = "10.1.2.3", UserAgent = "curl" });
        // The OwnerTenantId given here is replaced by the caller's tenant, as asserted below, and
        // the returned log already carries the encrypted IP.
        var created = await audit.CreateAsync(new OrionAuditLog { EventType = "Exported", OwnerTenantId = "tenant-audit-b", IpAddress = "10.9.9.9" });
        await audit.LogAuditEventAsync(new AuditEvent { EventType = "Exported", ResourceType = "Report", ResourceId = "r-1" });

        Assert.Equal("tenant-audit-pages", created.OwnerTenantId.ToString());
        Assert.DoesNotContain("10.9.9.9", created.IpAddress);
        // The tenantId argument names another tenant, yet the one security event found is the
        // caller's, so the query stays within the calling tenant.
        var (security, total) = await audit.GetPagedAsync(tenantId: "tenant-audit-b", isSecurityEvent: true);
        var log = Assert.Single(security);
        // The security event is stored with High severity.
        Assert.Equal((1L, AuditSeverity.High), (total, log.Severity));
        Assert.Equal(("bad password", "10.1.2.3", "curl"), (log.Details, log.IpAddress, log.UserAgent));
        var stored = await _fixture.Db.AuditLogs.GetAsync(log.Id);
        Assert.DoesNotContain(_fixture.Logs.Messages, m => m.Contains("10.1.2.3") || m.Contains("bad password"));
        Assert.DoesNotContain("10.1.2.3", stored!.IpAddress + stored.UserAgent + stored.Details);
        // Two Exported logs exist, so page 2 of size 1 holds one and the total is 2.
        var (page, all) = await audit.GetPagedAsync(eventType: "Exported", pageNumber: 2, pageSize: 1);
        Assert.Equal(2, all);
        Assert.Single(page);
        var byUser = await audit.GetByUserAsync("user-2");
        // All three logs were written by user-2; the created log's IP reads back decrypted.
        Assert.Equal((3, "10.9.9.9"), (byUser.Count, byUser.Single(l => l.Id == created.Id).IpAddress));
    }

    [Fact]
    public async Task Only_the_owning_tenant_updates_a_read_log_that_reads_back_decrypted_once_and_only_its_admin_deletes_it()
    {
        OrionAuditLog log;
        using (var scope = _fixture.Caller("tenant-audit-owner", "user-3"))
            log = await Audit(scope).CreateAsync(new OrionAuditLog { EventType = "Viewed", ResourceType = "Doc", ResourceId = "d-1", IpAddress = "10.0.0.1" });

        using (var stranger = _fixture.Caller("tenant-audit-stranger", "user-4", isAdmin: true))
        {
            // An admin of another tenant may neither update nor delete.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Audit(stranger).UpdateAsync(log));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Audit(stranger).DeleteAsync(log.Id));
        }

        using (var owner = _fixture.Caller("tenant-audit-owner", "user-3"))
        {
            var read = Assert.Single(await Audit(owner).GetByEntityAsync("Doc", "d-1"));
            read.Details = "reviewed";
            (read.OwnerTenantId, read.OwnerApplicationId, read.UserId) = ("tenant-audit-stranger", "app-2", "user-4");
            // UpdateAsync returns the stored form, so Details is not plain text there.
            Assert.NotEqual("reviewed", (await Audit(owner).UpdateAsync(read)).Details);
            var updated = Assert.Single(await Audit(owner).GetByEntityAsync("Doc", "d-1"));
            Assert.Equal(("reviewed", "10.0.0.1", "app-1", "user-3"), (updated.Details, updated.IpAddress, updated.OwnerApplicationId.ToString(), updated.UserId));
            // Owning the log is not enough to delete it without admin rights.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Audit(owner).DeleteAsync(log.Id));
        }

        using var admin = _fixture.Caller("tenant-audit-owner", "admin-1", isAdmin: true);
        Assert.True(await Audit(admin).DeleteAsync(log.Id));
        // Deleting writes its own trail entry, with resource type AuditLog and the deleted id,
        // attributed to the deleting admin.
        var trail = Assert.Single(await Audit(admin).GetByEntityAsync("AuditLog", log.Id.ToString()));
        Assert.Equal(("AuditLogDeleted", "admin-1"), (trail.EventType, trail.UserId));
        Assert.Empty(await Audit(admin).GetByEntityAsync("Doc", "d-1"));
    }

    [Fact]
    public async Task Archive_moves_old_logs_within_its_bounds_and_retention_stays_within_its_bounds()
    {
        using var scope = _fixture.Caller("tenant-audit-archive");
        var audit = Audit(scope);
        var old = await audit.CreateAsync(new OrionAuditLog { EventType = "Old" });
        // Backdating through the raw store makes the log 40 days old, past the 30-day cutoff used
        // below.
        old.Timestamp = DateTime.UtcNow.AddDays(-40);
        await _fixture.Db.AuditLogs.ReplaceAsync(old);
        await audit.CreateAsync(new OrionAuditLog { EventType = "New" });

        // A cutoff one hour back and one eleven years back are both refused.
        await Assert.ThrowsAsync<ArgumentException>(() => audit.ArchiveOldLogsAsync(DateTime.UtcNow.AddHours(-1)));
        await Assert.ThrowsAsync<ArgumentException>(() => audit.ArchiveOldLogsAsync(DateTime.UtcNow.AddYears(-11)));
        Assert.Equal(1, await audit.ArchiveOldLogsAsync(DateTime.UtcNow.AddDays(-30)));
        Assert.Equal("New", Assert.Single((await audit.GetPagedAsync()).Item1).EventType);
        Assert.NotNull(await _fixture.Db.ArchivedAuditLogs.GetAsync(old.Id));

        Assert.Equal(90, audit.GetRetentionDays());
        // 29 and 3651 days are both refused, while 365 is accepted.
        Assert.Throws<ArgumentException>(() => audit.SetRetentionDays(29));
        Assert.Throws<ArgumentException>(() => audit.SetRetentionDays(3651));
        audit.SetRetentionDays(365);
        Assert.Equal(365, audit.GetRetentionDays());
        // Puts back the 90 days read at the start.
        audit.SetRetentionDays(90);
    }
}
