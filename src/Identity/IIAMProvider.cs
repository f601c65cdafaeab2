using Orion.Common.Users;
using System.Threading.Tasks;

namespace Orion.Services.Identity;

/// <summary>
/// Interface for IAM (Identity and Access Management) provider integration
/// </summary>
public interface IIAMProvider
{
    /// <summary>
    /// Gets the provider name (e.g., "Azure AD", "Okta", "Google Workspace")
    /// </summary>
    string ProviderName { get; }

    /// <summary>
    /// Registers a new user with the IAM provider
    /// </summary>
    Task<OrionUser> RegisterUserAsync(RegisterUserRequest request);

    /// <summary>
    /// Authenticates a user with email and password
    /// </summary>
    Task<AuthenticationResult> AuthenticateAsync(string email, string password);

    /// <summary>
    /// Authenticates a user through SSO/external provider
    /// </summary>
    Task<AuthenticationResult> AuthenticateExternalAsync(string provider, string token);

    /// <summary>
    /// Refreshes an authentication token
    /// </summary>
    Task<AuthenticationResult> RefreshTokenAsync(string refreshToken);

    /// <summary>
    /// Validates an access token
    /// </summary>
    Task<bool> ValidateTokenAsync(string token);

    /// <summary>
    /// Gets user information by user ID
    /// </summary>
    Task<OrionUser?> GetUserByIdAsync(string userId);

    /// <summary>
    /// Gets user information by email
    /// </summary>
    Task<OrionUser?> GetUserByEmailAsync(string email);

    /// <summary>
    /// Updates user profile information
    /// </summary>
    Task<OrionUser> UpdateUserAsync(OrionUser user);

    /// <summary>
    /// Changes user password
    /// </summary>
    Task<bool> ChangePasswordAsync(string userId, string currentPassword, string newPassword);

    /// <summary>
    /// Initiates password reset process
    /// </summary>
    Task<bool> ResetPasswordAsync(string email);

    /// <summary>
    /// Verifies password reset token
    /// </summary>
    Task<bool> VerifyPasswordResetTokenAsync(string token, string email);

    /// <summary>
    /// Enables multi-factor authentication for a user
    /// </summary>
    Task<MFASetupResult> EnableMFAAsync(string userId);

    /// <summary>
    /// Verifies multi-factor authentication code
    /// </summary>
    Task<bool> VerifyMFACodeAsync(string userId, string code);

    /// <summary>
    /// Disables multi-factor authentication
    /// </summary>
    Task<bool> DisableMFAAsync(string userId, string backupCode);

    /// <summary>
    /// Generates backup codes for MFA
    /// </summary>
    Task<string[]> GenerateBackupCodesAsync(string userId);

    /// <summary>
    /// Revokes all user sessions
    /// </summary>
    Task<bool> RevokeAllSessionsAsync(string userId);

    /// <summary>
    /// Gets user's active sessions
    /// </summary>
    Task<UserSession[]> GetUserSessionsAsync(string userId);
}
