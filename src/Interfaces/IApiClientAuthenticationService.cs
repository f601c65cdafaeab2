/*
 * Machine-client contract that turns a client id and secret into a result object, fetches the
 * stored client, or only checks the pair, and every call can be cancelled.
 */
using System.Threading.Tasks;

namespace Orion.Services.Interfaces;

public interface IApiClientAuthenticationService
{
    Task<ApiClientAuthenticationResult> AuthenticateApiClientAsync(string clientId, string clientSecret, System.Threading.CancellationToken ct = default);
    Task<Orion.Common.ApiClients.OrionApiClient?> GetApiClientAsync(string clientId, System.Threading.CancellationToken ct = default);
    Task<bool> ValidateApiClientCredentialsAsync(string clientId, string clientSecret, System.Threading.CancellationToken ct = default);
}
