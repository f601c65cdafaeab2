/*
 * Basic identity contract: password sign-in and lookups return a nullable user, alongside user
 * creation, email verification and token checks.
 */
using Orion.Common.Users;
using System.Threading.Tasks;

namespace Orion.Services.Identity;

public interface IAuthProvider
{
    Task<OrionUser?> AuthenticateAsync(string email, string password);
    Task<OrionUser?> GetUserByIdAsync(string userId);
    Task<OrionUser?> GetUserByEmailAsync(string email);
    Task<OrionUser> CreateUserAsync(OrionUser user);
    Task<bool> VerifyEmailAsync(string userId);
    Task<bool> ValidateTokenAsync(string token);
}
