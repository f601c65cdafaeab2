using OElite;

namespace Orion.Common;

/// <summary>
/// Fields every stored document shares: its id and the tenant, application and namespace that own it.
/// </summary>
public abstract class OrionEntity
{
    public DbObjectId Id { get; set; }
    public DbObjectId? OwnerTenantId { get; set; }
    public DbObjectId? OwnerApplicationId { get; set; }
    public string? Namespace { get; set; }
    public DateTime CreatedOnUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedOnUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Whether a caller of this tenant reaches the entity: a caller with no tenant reaches every tenant's.</summary>
    public bool IsReachableBy(DbObjectId? tenantId) => tenantId == null || OwnerTenantId == tenantId;
}
