/*
 * Decides whether a user must pass a second sign-in factor for an action, and checks the codes
 * they present. Every call reads the user again through the tenant-scoped repository. Three
 * switches read from configuration at construction drive the decision. Enrolment lives in the
 * user's TwoFactorSettings dictionary under the keys "enabled", "secret" and "backupCodes", and
 * the time step of the last accepted one-time code under "lastTimeStep".
 * EnforceMFAAsync only reports whether a check is needed; callers verify codes separately through
 * ValidateMFACodeAsync.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Orion.Data.Interfaces;
using Orion.Common.Interfaces;

namespace Orion.Services.Authentication;

public class MFAEnforcementService : IMFAEnforcementService
{
    private readonly ILogger<MFAEnforcementService> _logger;
    private readonly IConfiguration _configuration;
    private readonly IUserRepository _userRepository;
    private readonly ITenantContext _tenantContext;
    /// <summary>
    /// Policy switches fixed at construction, so configuration changes made later are not seen by
    /// this instance.
    /// </summary>
    private readonly bool _mfaRequiredForAllUsers;
    private readonly bool _mfaRequiredForAdmins;
    private readonly bool _mfaRequiredForBillingAccess;

    public MFAEnforcementService(
        ILogger<MFAEnforcementService> logger,
        IConfiguration configuration,
        IUserRepository userRepository,
        ITenantContext tenantContext)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));
        _tenantContext = tenantContext ?? throw new ArgumentNullException(nameof(tenantContext));

        // bool.Parse accepts only true or false, in any case, and throws on other text, so a
        // malformed setting stops construction. Missing keys default to off for all users and on
        // for admins and billing.
        _mfaRequiredForAllUsers = bool.Parse(_configuration["Authentication:MFA:RequiredForAllUsers"] ?? "false");
        _mfaRequiredForAdmins = bool.Parse(_configuration["Authentication:MFA:RequiredForAdmins"] ?? "true");
        _mfaRequiredForBillingAccess = bool.Parse(_configuration["Authentication:MFA:RequiredForBillingAccess"] ?? "true");
    }

    /// <summary>
    /// Unknown users never need a factor. The rules are tried in order (all users, admin role,
    /// billing action) and any one match is enough. Example: a non-admin calling with action
    /// "UpdatePaymentMethod" matches "payment", so the result is true while the billing switch is
    /// on.
    /// </summary>
    public async Task<bool> IsMFARequiredAsync(string userId, string action)
    {
        var user = await _userRepository.GetByIdAsync(userId, _tenantContext);
        if (user == null)
            return false;

        // Check system-wide MFA requirement
        if (_mfaRequiredForAllUsers)
            return true;

        // Check admin-specific MFA requirement
        if (_mfaRequiredForAdmins && HasAdminRole(user))
            return true;

        // Check billing-specific MFA requirement
        if (_mfaRequiredForBillingAccess && IsBillingAction(action))
            return true;

        return false;
    }

    public async Task<bool> ValidateMFACodeAsync(string userId, string code, string? backupCode = null)
    {
        var user = await _userRepository.GetByIdAsync(userId, _tenantContext);
        if (user == null || user.TwoFactorSettings == null)
            return false;

        // The stored value's string form must equal lowercase "true" exactly; a missing key or any
        // other value counts as not enrolled.
        if (!user.TwoFactorSettings.ContainsKey("enabled") ||
            user.TwoFactorSettings["enabled"]?.ToString() != "true")
            return false;

        // Check backup codes first
        if (!string.IsNullOrEmpty(backupCode))
        {
            // A non-empty backup code takes precedence, and the one-time code is then ignored even
            // when the backup code fails.
            return await ValidateBackupCode(user, backupCode);
        }

        // Validate TOTP code
        return await ValidateTOTPCode(user, code);
    }

    public async Task<MFAResult> EnforceMFAAsync(string userId, string action)
    {
        // When no factor applies the action is allowed at once. When one applies, Allowed is
        // always false here, and the two messages only tell an unenrolled account apart from one
        // that still has to verify.
        var required = await IsMFARequiredAsync(userId, action);
        if (!required)
        {
            return new MFAResult { Required = false, Allowed = true };
        }

        var user = await _userRepository.GetByIdAsync(userId, _tenantContext);

        if (user == null ||
            user.TwoFactorSettings == null ||
            !user.TwoFactorSettings.ContainsKey("enabled") ||
            user.TwoFactorSettings["enabled"]?.ToString() != "true")
        {
            return new MFAResult
            {
                Required = true,
                Allowed = false,
                Message = "MFA is required but not enabled for this account"
            };
        }

        return new MFAResult
        {
            Required = true,
            Allowed = false,
            Message = "MFA verification required"
        };
    }

    public async Task<bool> HasMFAEnabledAsync(string userId)
    {
        var user = await _userRepository.GetByIdAsync(userId, _tenantContext);
        return user != null &&
               user.TwoFactorSettings != null &&
               user.TwoFactorSettings.ContainsKey("enabled") &&
               user.TwoFactorSettings["enabled"]?.ToString() == "true";
    }

    public async Task<MFAStatus> GetMFAStatusAsync(string userId)
    {
        var user = await _userRepository.GetByIdAsync(userId, _tenantContext);
        if (user == null)
        {
            // Unknown users get Enabled false, and every other field keeps its default, including
            // Required.
            return new MFAStatus { Enabled = false };
        }

        var enabled = user.TwoFactorSettings?.ContainsKey("enabled") == true &&
                     user.TwoFactorSettings["enabled"]?.ToString() == "true";

        // Only a string array is counted, so codes stored in any other collection type report zero
        // remaining.
        var backupCodes = user.TwoFactorSettings?.ContainsKey("backupCodes") == true
            ? user.TwoFactorSettings["backupCodes"] as string[]
            : null;

        // Method is always "totp" for a known user. The action "general" contains none of the
        // billing words, so Required reflects only the all-users and admin rules.
        return new MFAStatus
        {
            Enabled = enabled,
            Method = "totp",
            BackupCodesRemaining = backupCodes?.Length ?? 0,
            Required = await IsMFARequiredAsync(userId, "general")
        };
    }

    private bool HasAdminRole(Orion.Common.Users.OrionUser user)
    {
        // Role names match case-insensitively, and a null Roles list means no admin role.
        var adminRoles = new[] { "Admin", "SuperAdmin", "Owner" };
        return user.Roles?.Any(r => adminRoles.Contains(r, StringComparer.OrdinalIgnoreCase)) == true;
    }

    private bool IsBillingAction(string action)
    {
        // Matching is by substring of the lowercased action, so "InvoiceExport" and
        // "ManageSubscriptions" both count. The action must be non-null when this runs.
        var billingActions = new[] { "billing", "payment", "subscription", "invoice", "checkout" };
        return billingActions.Any(a => action.ToLower().Contains(a));
    }

    private async Task<bool> ValidateTOTPCode(Orion.Common.Users.OrionUser user, string code)
    {
        if (string.IsNullOrEmpty(code) || user.TwoFactorSettings == null)
            return false;

        if (!user.TwoFactorSettings.TryGetValue("secret", out var secretObj))
            return false;

        var secretBase32 = secretObj?.ToString();
        if (string.IsNullOrEmpty(secretBase32))
            return false;

        // The secret is stored Base32-encoded. Otp.NET's Totp runs with its default step, code
        // length and hash. The matched time step is saved on the user, so a code of that step or an
        // earlier one is refused afterwards.
        var bytes = OtpNet.Base32Encoding.ToBytes(secretBase32);
        var totp = new OtpNet.Totp(bytes);
        if (!totp.VerifyTotp(code, out var timeStep) ||
            (user.TwoFactorSettings.TryGetValue("lastTimeStep", out var lastTimeStep) && Convert.ToInt64(lastTimeStep) >= timeStep))
            return false;

        user.TwoFactorSettings["lastTimeStep"] = timeStep;
        user.UpdatedOnUtc = DateTime.UtcNow;
        await _userRepository.UpdateAsync(user);
        return true;
    }

    private async Task<bool> ValidateBackupCode(Orion.Common.Users.OrionUser user, string backupCode)
    {
        if (user.TwoFactorSettings == null ||
            !user.TwoFactorSettings.TryGetValue("backupCodes", out var codesObj) ||
            codesObj is not string[] backupCodes)
            return false;

        var isValid = Array.Exists(backupCodes, c => c == backupCode);

        if (isValid)
        {
            // Remove used backup code
            var updatedCodes = backupCodes.Where(c => c != backupCode).ToArray();
            // Every entry equal to the used code is dropped, so duplicates go together:
            // ["a","b","a"] with "a" leaves ["b"]. The array is replaced on the loaded user, which
            // is then saved, so a matched code works only once.
            user.TwoFactorSettings["backupCodes"] = updatedCodes;
            user.UpdatedOnUtc = DateTime.UtcNow;
            await _userRepository.UpdateAsync(user);

            _logger.LogInformation("Used backup code removed for user {UserId}", user.Id);
        }

        return isValid;
    }
}

/// <summary>
/// Outcome of EnforceMFAAsync. Required says a factor applies, Allowed says the action may go ahead
/// without further checks, and Message explains a denial.
/// </summary>
public class MFAResult
{
    public bool Required { get; set; }
    public bool Allowed { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Snapshot returned by GetMFAStatusAsync describing a user's enrolment.
/// </summary>
public class MFAStatus
{
    public bool Enabled { get; set; }
    public string? Method { get; set; }
    public int BackupCodesRemaining { get; set; }
    public bool Required { get; set; }
}
