/*
 * Contract for the second-factor policy service: it decides when a factor is required, checks
 * codes and reports a user's enrolment.
 */
namespace Orion.Services.Authentication;

public interface IMFAEnforcementService
{
    Task<bool> IsMFARequiredAsync(string userId, string action);
    Task<bool> ValidateMFACodeAsync(string userId, string code, string? backupCode = null);
    Task<MFAResult> EnforceMFAAsync(string userId, string action);
    Task<bool> HasMFAEnabledAsync(string userId);
    Task<MFAStatus> GetMFAStatusAsync(string userId);
}
