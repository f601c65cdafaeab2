using Orion.Common.Users;
using Orion.Common.Users.Requests;
using Orion.Common.Interfaces;
using OElite;

namespace Orion.Services.Interfaces;

public interface IUserService : IOEliteService
{
    /// <summary>
    /// Get users based on query criteria
    /// </summary>
    Task<OrionUserCollection> GetUsersAsync(UserQuery query);

    /// <summary>
    /// Get single user based on query criteria
    /// </summary>
    Task<OrionUser> GetUserAsync(UserQuery query);

    /// <summary>
    /// Get user by ID with tenant validation
    /// </summary>
    Task<OrionUser> GetUserByIdAsync(string userId, ITenantContext tenantContext);

    /// <summary>
    /// Create a new user
    /// </summary>
    Task<OrionUser> CreateUserAsync(CreateUserRequest request, ITenantContext tenantContext);

    /// <summary>
    /// Update user information
    /// </summary>
    Task<OrionUser> UpdateUserAsync(string userId, UpdateUserRequest request, ITenantContext tenantContext);

    /// <summary>
    /// Delete user (soft delete)
    /// </summary>
    Task<bool> DeleteUserAsync(string userId, ITenantContext tenantContext);

    /// <summary>
    /// Update user password
    /// </summary>
    Task<bool> UpdatePasswordAsync(string userId, string currentPassword, string newPassword, ITenantContext tenantContext);

    /// <summary>
    /// Update user roles
    /// </summary>
    Task<bool> UpdateUserRolesAsync(string userId, List<string> roles, ITenantContext tenantContext);

    /// <summary>
    /// Get users statistics (total count, active count, etc.)
    /// </summary>
    Task<Dictionary<string, long>> GetUserStatisticsAsync(ITenantContext tenantContext);

    /// <summary>
    /// Query users with advanced filtering
    /// </summary>
    Task<OrionUserCollection> QueryUsersAsync(UserQuery query);

    /// <summary>
    /// Check if user exists in tenant
    /// </summary>
    Task<bool> UserExistsInTenantAsync(string userId, ITenantContext tenantContext);
}
