/*
 * OAuth2 sign-in contract addressed by provider name. It builds the authorization URL with an
 * optional state, exchanges the returned code for tokens, fetches user info, and registers or
 * lists providers.
 */
using System.Threading.Tasks;
using OElite;
using Orion.Common.Auth;

namespace Orion.Services.Interfaces;

public interface IOAuth2Service : IOEliteService
{
    Task<string> GetAuthorizationUrlAsync(string providerName, string redirectUri, string state = "");
    Task<OAuth2TokenResponse> ExchangeCodeAsync(string providerName, string code, string redirectUri);
    Task<OAuth2UserInfo> GetUserInfoAsync(string providerName, string accessToken);
    Task<OAuth2Provider> RegisterProviderAsync(OAuth2Provider provider);
    Task<OAuth2Provider?> GetProviderAsync(string providerName);
    Task<List<OAuth2Provider>> GetAvailableProvidersAsync();
}
