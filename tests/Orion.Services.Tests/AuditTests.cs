using Microsoft.Extensions.DependencyInjection;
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

    private static IAuditService Audit(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<IAuditService>();

    [Fact]
    public async Task Audit_event_is_read_back_by_entity_for_its_tenant_only_with_details_encrypted()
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
            Assert.Equal("default", log.Namespace);
            Assert.NotNull(log.Details);
            Assert.DoesNotContain("4111", log.Details);
        }

        using (var other = _fixture.Caller("tenant-audit-b"))
        {
            Assert.Empty(await Audit(other).GetByEntityAsync("Order", "o-1"));
        }
    }
}
