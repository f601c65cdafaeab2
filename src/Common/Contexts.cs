/*
 * Read-only views of the caller's tenant, application with namespace, and user with admin flag;
 * CallerContext implements all three.
 */
using OElite;

namespace Orion.Common.Interfaces;

public interface ITenantContext
{
    DbObjectId? CurrentTenantId { get; }
}

public interface IApplicationContext
{
    DbObjectId? CurrentApplicationId { get; }
    string? CurrentNamespace { get; }
}

public interface IUserContext
{
    DbObjectId? CurrentUserId { get; }
    bool IsAdmin { get; }
}
