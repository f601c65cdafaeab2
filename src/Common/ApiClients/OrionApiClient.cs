/*
 * Stored API client record: client id, optional name, secret hash, active flag defaulting to true,
 * optional scopes, and a last-use time that UpdateLastUsedAsync sets.
 */
namespace Orion.Common.ApiClients;

public class OrionApiClient : OrionEntity
{
    public string ClientId { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string ClientSecretHash { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public List<string>? Scopes { get; set; }
    public DateTime? LastUsedUtc { get; set; }
}
