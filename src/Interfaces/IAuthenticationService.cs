/*
 * Credential contract: username and password sign-in with optional tenant and remember-me, token
 * issue, refresh, validation and revocation, plus synchronous password hashing with a matching
 * verify check.
 */
using Orion.Common.Users;
using System.Threading.Tasks;

namespace Orion.Services.Interfaces;

public interface IAuthenticationService
{
    Task<AuthenticationResult> AuthenticateAsync(string username, string password, string? tenantId = null, bool rememberMe = false);
    Task<AuthenticationResult> RefreshTokenAsync(string refreshToken);
    Task<AuthUserContext?> ValidateTokenAsync(string token);
    Task<(string accessToken, string refreshToken)> GenerateTokensAsync(OrionUser user, bool rememberMe = false);
    Task<bool> RevokeTokenAsync(string refreshToken);
    string HashPassword(string password);
    bool VerifyPassword(string password, string hash);
}
