/*
 * Fetches a user by id only when the user belongs to the current tenant.
 */
using Orion.Common.Interfaces;
using Orion.Common.Users;
using Orion.Data.Interfaces;

namespace Orion.Data.Repositories;

public class UserRepository : Repository<OrionUser>, IUserRepository
{
    public UserRepository(OrionDbCentre dbCentre) : base(dbCentre.Users)
    {
    }

    public async Task<OrionUser?> GetByIdAsync(string userId, ITenantContext tenantContext)
    {
        ArgumentNullException.ThrowIfNull(tenantContext);
        var user = await GetByIdAsync(new OElite.DbObjectId(userId));
        // Another tenant's user comes back as null, the same as a missing one.
        return user != null && IsOwnedBy(user, tenantContext.CurrentTenantId?.ToString()) ? user : null;
    }
}
