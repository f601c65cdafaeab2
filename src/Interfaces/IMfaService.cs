/*
 * MFA lifecycle contract keyed by DbObjectId. Enabling, disabling and backup-code generation take
 * request objects, while login verification is keyed by a login token instead of a user id. Other
 * calls check a TOTP or backup code, report status, create a secret and render a QR code, with a
 * fixed default issuer.
 */
using OElite;
using Orion.Common.Auth.Requests;
using Orion.Common.Auth.Responses;

namespace Orion.Services.Interfaces;

public interface IMfaService : IOEliteService
{
    Task<MfaSetupResponse> InitiateMfaSetupAsync(DbObjectId userId);
    Task<EnableMfaResponse> EnableMfaAsync(DbObjectId userId, EnableMfaRequest request);
    Task<bool> DisableMfaAsync(DbObjectId userId, DisableMfaRequest request);
    Task<VerifyMfaResponse> VerifyMfaAsync(string loginToken, VerifyMfaRequest request);
    Task<BackupCodesResponse> GenerateBackupCodesAsync(DbObjectId userId, GenerateBackupCodesRequest request);
    Task<MfaStatusResponse> GetMfaStatusAsync(DbObjectId userId);
    Task<bool> ValidateTotpCodeAsync(DbObjectId userId, string totpCode);
    Task<bool> ValidateBackupCodeAsync(DbObjectId userId, string backupCode);
    Task<bool> IsMfaEnabledAsync(DbObjectId userId);
    string GenerateQrCode(string secretKey, string accountName, string issuer = "Orion Orchestrator");
    string GenerateTotpSecret();
}
