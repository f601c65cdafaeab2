/*
 * Checks an API client's id and secret against its stored record and, when they match, issues a
 * JWT signed with RS256. The constructor reads the issuer, audience and token lifetime from
 * configuration once, and a missing value stops construction. AuthenticateApiClientAsync looks up
 * the client, rejects a missing or inactive record or a wrong secret by returning null, records
 * the time of use and then calls GenerateJwtToken. ValidateApiClientCredentialsAsync makes the
 * same checks but records nothing and issues no token. GetApiClientAsync only reads the stored
 * record.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using OElite;
using Orion.Common.ApiClients.Requests;
using Orion.Data.Interfaces;
using Orion.Services;
using Orion.Services.Interfaces;
using Orion.Services.Security;
using OrionApiClient = Orion.Common.ApiClients.OrionApiClient;

namespace Orion.Services;

/// <summary>
/// Service for API client authentication
/// Handles API client credential validation and access token generation
/// </summary>
public class ApiClientAuthenticationService : IApiClientAuthenticationService, ISingletonService, IOEliteService
{
    private readonly IApiClientRepository _apiClientRepository;
    private readonly ILogger<ApiClientAuthenticationService> _logger;
    private readonly IConfiguration _configuration;
    private readonly IJwtKeyService _jwtKeyService;
    private readonly string _jwtIssuer;
    private readonly string _jwtAudience;
    /// <summary>
    /// Token lifetime in minutes, used both for the token's exp claim and for the result's
    /// ExpiresAt. A setting of "60" gives tokens valid for an hour.
    /// </summary>
    private readonly int _accessTokenExpiryMinutes;

    public ApiClientAuthenticationService(
        IApiClientRepository apiClientRepository,
        ILogger<ApiClientAuthenticationService> logger,
        IConfiguration configuration,
        IJwtKeyService jwtKeyService)
    {
        _apiClientRepository = apiClientRepository ?? throw new ArgumentNullException(nameof(apiClientRepository));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _jwtKeyService = jwtKeyService ?? throw new ArgumentNullException(nameof(jwtKeyService));
        
        // Load JWT configuration from config - all values MUST be configured
        _jwtIssuer = _configuration["orion:authentication:jwt:issuer"] 
            ?? throw new InvalidOperationException("Configuration 'orion:authentication:jwt:issuer' is required.");
        _jwtAudience = _configuration["orion:authentication:jwt:audience"] 
            ?? throw new InvalidOperationException("Configuration 'orion:authentication:jwt:audience' is required.");
        // A missing key throws InvalidOperationException, while a value that is not an integer
        // makes int.Parse throw FormatException, so either fault surfaces when the service is
        // built rather than on first use.
        _accessTokenExpiryMinutes = int.Parse(_configuration["orion:authentication:jwt:accessTokenExpiryMinutes"] 
            ?? throw new InvalidOperationException("Configuration 'orion:authentication:jwt:accessTokenExpiryMinutes' is required."));
    }

    /// <summary>
    /// Authenticate an API client with credentials and return an access token
    /// </summary>
    public async Task<ApiClientAuthenticationResult?> AuthenticateApiClientAsync(
        string clientId, 
        string clientSecret,
        CancellationToken ct = default)
    {
        // Argument checks sit outside the try block, so these exceptions reach the caller without
        // being logged.
        if (string.IsNullOrEmpty(clientId))
        {
            throw new ArgumentException("Client ID cannot be null or empty", nameof(clientId));
        }

        if (string.IsNullOrEmpty(clientSecret))
        {
            throw new ArgumentException("Client secret cannot be null or empty", nameof(clientSecret));
        }

        try
        {
            _logger.LogInformation("Authenticating API client {ClientId}", clientId);

            // Get API client from database
            var client = await _apiClientRepository.GetApiClientAsync(new ApiClientQuery { ClientId = clientId });
            
            // A missing client, an inactive client and a wrong secret all log the same warning and
            // return null, so the caller cannot tell which check failed.
            if (client == null || !client.IsActive)
            {
                _logger.LogWarning("Invalid credentials for API client {ClientId}", clientId);
                return null;
            }

            // Verify secret with BCrypt
            var isValidSecret = BCrypt.Net.BCrypt.Verify(clientSecret, client.ClientSecretHash);

            if (!isValidSecret)
            {
                _logger.LogWarning("Invalid credentials for API client {ClientId}", clientId);
                return null;
            }

            // Update last used timestamp
            await _apiClientRepository.UpdateLastUsedAsync(client.Id, DateTime.UtcNow);

            // Generate access token
            var accessToken = GenerateJwtToken(client);

            // ExpiresAt comes from its own DateTime.UtcNow read, separate from the one inside
            // GenerateJwtToken, so it can differ from the token's exp claim by the time between
            // the two calls.
            var result = new ApiClientAuthenticationResult
            {
                Token = accessToken,
                ClientId = clientId,
                ExpiresAt = DateTime.UtcNow.AddMinutes(_accessTokenExpiryMinutes),
                ClientName = client.Name,
                Scopes = client.Scopes
            };

            _logger.LogInformation("Successfully authenticated API client {ClientId}", clientId);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error authenticating API client {ClientId}", clientId);
            // The bare throw rethrows the original exception with its stack trace after logging
            // it.
            throw;
        }
    }

    /// <summary>
    /// Get API client information
    /// </summary>
    public async Task<OrionApiClient?> GetApiClientAsync(string clientId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(clientId))
        {
            throw new ArgumentException("Client ID cannot be null or empty", nameof(clientId));
        }

        try
        {
            // Inactive clients are returned as well, because this method does not look at
            // IsActive.
            return await _apiClientRepository.GetApiClientAsync(new ApiClientQuery { ClientId = clientId });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving API client {ClientId}", clientId);
            throw;
        }
    }

    /// <summary>
    /// Validate API client credentials without updating last used
    /// </summary>
    public async Task<bool> ValidateApiClientCredentialsAsync(
        string clientId, 
        string clientSecret,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(clientId))
        {
            throw new ArgumentException("Client ID cannot be null or empty", nameof(clientId));
        }

        if (string.IsNullOrEmpty(clientSecret))
        {
            throw new ArgumentException("Client secret cannot be null or empty", nameof(clientSecret));
        }

        try
        {
            var client = await _apiClientRepository.GetApiClientAsync(new ApiClientQuery { ClientId = clientId });
            
            if (client == null || !client.IsActive)
            {
                return false;
            }

            // Returns true only for an active client whose secret matches the stored BCrypt hash.
            return BCrypt.Net.BCrypt.Verify(clientSecret, client.ClientSecretHash);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating credentials for API client {ClientId}", clientId);
            throw;
        }
    }

    /// <summary>
    /// Generate JWT token for authenticated API client using RSA256
    /// </summary>
    private string GenerateJwtToken(OrionApiClient client)
    {
        // Get RSA signing key from JWT key service (asymmetric cryptography)
        var rsaSigningKey = _jwtKeyService.GetSigningKey();
        
        // Null optional values become empty strings, so every claim is always present in the
        // token. Scopes are joined with commas, so ["read","write"] becomes "read,write". The jti
        // is a fresh GUID, so two tokens issued for the same client never share an id.
        var claims = new[]
        {
            new Claim("sub", client.ClientId), // Subject = ClientId
            new Claim("jti", Guid.NewGuid().ToString()), // JWT ID
            new Claim("client_id", client.ClientId),
            new Claim("client_name", client.Name ?? ""),
            new Claim("tenant_id", client.OwnerTenantId?.ToString() ?? ""),
            new Claim("application_id", client.OwnerApplicationId?.ToString() ?? ""),
            new Claim("namespace", client.Namespace ?? ""),
            new Claim("scopes", string.Join(",", client.Scopes ?? new List<string>())),
            new Claim("type", "api_client") // Distinguish from user tokens
        };

        // The token is signed with the RSA key from IJwtKeyService using RS256, so a verifier
        // needs the matching public key. The issuer and audience must match what the verifying
        // side expects.
        var token = new JwtSecurityToken(
            issuer: _jwtIssuer,
            audience: _jwtAudience,
            claims: claims,
            expires: DateTime.UtcNow.AddMinutes(_accessTokenExpiryMinutes),
            signingCredentials: new SigningCredentials(rsaSigningKey, SecurityAlgorithms.RsaSha256));

        var tokenHandler = new JwtSecurityTokenHandler();
        // WriteToken signs the token and serializes it into the compact header.payload.signature
        // form returned to the caller.
        return tokenHandler.WriteToken(token);
    }
}

/// <summary>
/// Result of API client authentication
/// </summary>
public class ApiClientAuthenticationResult
{
    public string Token { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    /// <summary>
    /// UTC time at which the issued token stops being valid, derived from the configured lifetime.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
    public string? ClientName { get; set; }
    /// <summary>
    /// Taken from the client record's Scopes, and null when that record has none.
    /// </summary>
    public List<string>? Scopes { get; set; }
}
