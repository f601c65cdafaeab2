using OElite;
using Orion.Common.Interfaces;

namespace Orion.Common;

/// <summary>
/// Who is calling: the tenant, application, namespace and user of the current scope, set by the caller.
/// </summary>
public class CallerContext : ITenantContext, IApplicationContext, IUserContext
{
    public DbObjectId? CurrentTenantId { get; set; }
    public DbObjectId? CurrentApplicationId { get; set; }
    public string? CurrentNamespace { get; set; }
    public DbObjectId? CurrentUserId { get; set; }
    public bool IsAdmin { get; set; }
}
