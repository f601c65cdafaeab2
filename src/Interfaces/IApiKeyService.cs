/*
 * Per-user API key contract: issue, list, rotate, revoke and set permissions, each scoped by the
 * owning user id. Validation takes only the raw key string.
 */
using System.Threading.Tasks;

namespace Orion.Services.Interfaces;

public interface IApiKeyService
{
    Task<Orion.Common.Authentication.ApiKey> GenerateApiKeyAsync(string userId, string? name = null);
    Task<Orion.Common.Authentication.ApiKey[]> GetUserApiKeysAsync(string userId);
    Task<bool> RevokeApiKeyAsync(string userId, string apiKeyId);
    Task<Orion.Common.Authentication.ApiKey> RotateApiKeyAsync(string userId, string apiKeyId);
    Task<bool> SetApiKeyPermissionsAsync(string userId, string apiKeyId, string[] permissions);
    Task<bool> ValidateApiKeyAsync(string apiKey);
}
