/*
 * Exercises the security services against the shared fixture's database and service provider:
 * API-client login that issues RS256 JWTs, the RSA key-pair lifecycle of JwtKeyService, and MFA
 * enforcement with TOTP and backup-code checks. Each test seeds its own records with test-specific
 * ids so it can share the fixture with the other test classes. The JWT test reads the public key
 * from the same configuration path the service uses. That way a token is verified independently of
 * the code that signed it.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Orion.Common.ApiClients;
using Orion.Common.Users;
using Orion.Services.Authentication;
using Orion.Services.Interfaces;
using Orion.Services.Security;
using OtpNet;

namespace Orion.Services.Tests;

/// <summary>
/// Membership in OrionCollection makes xUnit share one OrionFixture instance across this and the
/// other classes in the collection and run them one after another rather than in parallel.
/// </summary>
[Collection(nameof(OrionCollection))]
public class SecurityTests
{
    private readonly OrionFixture _fixture;

    public SecurityTests(OrionFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Api_client_gets_an_RS256_token_that_verifies_with_the_public_key_and_wrong_credentials_get_nothing()
    {
        // A random suffix keeps the client id unique, so it can't collide with other clients in
        // the shared database.
        var clientId = "client-" + Guid.NewGuid().ToString("N");
        var client = await _fixture.Db.ApiClients.InsertAsync(new OrionApiClient
        {
            Id = OElite.DbObjectId.NewId(), ClientId = clientId, Name = "Reporter", ClientSecretHash = BCrypt.Net.BCrypt.HashPassword("s3cret"),
            OwnerTenantId = "tenant-api", Scopes = new List<string> { "jobs:read", "jobs:write" }
        });
        // The inactive client reuses the same secret hash, so its rejection below can only come
        // from IsActive being false, not from a bad password.
        await _fixture.Db.ApiClients.InsertAsync(new OrionApiClient
        {
            Id = OElite.DbObjectId.NewId(), ClientId = clientId + "-off", ClientSecretHash = client.ClientSecretHash, IsActive = false
        });
        var auth = _fixture.Services.GetRequiredService<IApiClientAuthenticationService>();

        var result = await auth.AuthenticateApiClientAsync(clientId, "s3cret");
        // A successful login is expected to stamp LastUsedUtc on the stored client, so the record
        // is re-read from the database rather than checked on the inserted object.
        Assert.NotNull((await _fixture.Db.ApiClients.GetAsync(client.Id))!.LastUsedUtc);
        var rsa = RSA.Create();
        // Verifying with only the public PEM proves the token was signed by the matching private
        // key; ValidateToken throws, failing the test, if the issuer, audience, signature or
        // lifetime check fails.
        rsa.ImportFromPem(File.ReadAllText(_fixture.Configuration["orion:authentication:jwt:publicKeyPath"]!));
        new JwtSecurityTokenHandler().ValidateToken(result.Token, new TokenValidationParameters
        {
            ValidIssuer = "orion", ValidAudience = "orion-api", IssuerSigningKey = new RsaSecurityKey(rsa)
        }, out var validated);
        var token = (JwtSecurityToken)validated;
        Assert.Equal(SecurityAlgorithms.RsaSha256, token.Header.Alg);
        // Scopes are expected as one comma-joined claim in list order, so [jobs:read, jobs:write]
        // becomes "jobs:read,jobs:write", and the type claim marks the token as issued to an API
        // client.
        Assert.Equal((clientId, "tenant-api", "jobs:read,jobs:write", "api_client"),
            (token.Subject, token.Payload["tenant_id"], token.Payload["scopes"], token.Payload["type"]));

        // A wrong secret, an inactive client and an unknown client id all give null rather than an
        // exception.
        Assert.Null(await auth.AuthenticateApiClientAsync(clientId, "wrong"));
        Assert.Null(await auth.AuthenticateApiClientAsync(clientId + "-off", "s3cret"));
        Assert.Null(await auth.AuthenticateApiClientAsync("nobody", "s3cret"));
        Assert.True(await auth.ValidateApiClientCredentialsAsync(clientId, "s3cret"));
        Assert.False(await auth.ValidateApiClientCredentialsAsync(clientId, "wrong"));
        // An empty secret is treated as invalid input and throws ArgumentException, unlike a wrong
        // secret, which returns false.
        await Assert.ThrowsAsync<ArgumentException>(() => auth.ValidateApiClientCredentialsAsync(clientId, ""));
    }

    [Fact]
    public async Task Jwt_key_pair_is_generated_once_reloaded_on_the_next_start_and_refused_when_missing_without_generation()
    {
        // The first assertion needs no key files at these paths, so the test uses its own
        // subfolder of the fixture's key folder.
        var folder = Path.Combine(_fixture.KeyFolder, "restart");
        IConfiguration Settings(string generate) => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["orion:authentication:jwt:privateKeyPath"] = Path.Combine(folder, "private.pem"),
            ["orion:authentication:jwt:publicKeyPath"] = Path.Combine(folder, "public.pem"),
            ["orion:authentication:jwt:autoGenerateKeys"] = generate
        }).Build();

        // Order matters: the refusal must be checked before generation, because once the "true"
        // instance has written the files, a "false" instance would load them instead of throwing.
        Assert.Throws<InvalidOperationException>(() => new JwtKeyService(Settings("false")).GetSigningKey());
        var generated = new JwtKeyService(Settings("true")).GetSigningKey();
        Assert.True(File.Exists(Path.Combine(folder, "public.pem")));
        // A new instance with generation off stands for the next start; equal public moduli show
        // it loaded the written pair rather than creating a new one.
        var reloaded = await new JwtKeyService(Settings("false")).LoadRsaKeyAsync();
        Assert.Equal(generated.Rsa.ExportParameters(false).Modulus, reloaded.Rsa.ExportParameters(false).Modulus);
    }

    [Fact]
    public async Task Mfa_rules_apply_in_order_and_codes_are_checked_with_a_one_time_or_backup_code_working_once()
    {
        // A random 20-byte key, Base32-encoded, shared by the enrolled user's settings and the
        // code computed later.
        var secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        // Local factory: a null role leaves Roles null, enrolled users get enabled, the shared
        // secret and two backup codes, and non-enrolled users get no TwoFactorSettings at all.
        OrionUser User(string id, string? role, bool enrolled) => new()
        {
            Id = id, OwnerTenantId = "tenant-mfa", Roles = role == null ? null : new List<string> { role },
            TwoFactorSettings = enrolled
                ? new Dictionary<string, object> { ["enabled"] = "true", ["secret"] = secret, ["backupCodes"] = new[] { "b-1", "b-2" } }
                : null
        };
        // The admin is not enrolled and the plain user is; together they cover the rule
        // combinations asserted below.
        await _fixture.Db.Users.InsertAsync(User("mfa-admin", "admin", false));
        await _fixture.Db.Users.InsertAsync(User("mfa-user", null, true));
        // The scope runs as tenant-mfa, the same tenant that owns the seeded users.
        using var scope = _fixture.Caller("tenant-mfa");
        var mfa = scope.ServiceProvider.GetRequiredService<IMFAEnforcementService>();

        // Expected rules: the admin role requires MFA for any operation; for other users only
        // sensitive operations such as payment changes do, ViewJobs doesn't, and an unknown user
        // id gives false rather than an error.
        Assert.True(await mfa.IsMFARequiredAsync("mfa-admin", "general"));
        Assert.True(await mfa.IsMFARequiredAsync("mfa-user", "UpdatePaymentMethod"));
        Assert.False(await mfa.IsMFARequiredAsync("mfa-user", "ViewJobs"));
        Assert.False(await mfa.IsMFARequiredAsync("nobody", "billing"));
        // RequiredForAllUsers overrides the per-operation rule, so even ViewJobs requires MFA;
        // ActivatorUtilities supplies the other constructor parameters from the scope.
        var strict = ActivatorUtilities.CreateInstance<MFAEnforcementService>(scope.ServiceProvider, new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Authentication:MFA:RequiredForAllUsers"] = "true" }).Build());
        Assert.True(await strict.IsMFARequiredAsync("mfa-user", "ViewJobs"));

        Assert.Equal("MFA is required but not enabled for this account", (await mfa.EnforceMFAAsync("mfa-admin", "general")).Message);
        // For an enrolled user on a sensitive operation, MFA is required and the operation is not
        // allowed until a code is verified.
        var enforced = await mfa.EnforceMFAAsync("mfa-user", "InvoiceExport");
        Assert.Equal((true, false, "MFA verification required"), (enforced.Required, enforced.Allowed, enforced.Message));
        Assert.True((await mfa.EnforceMFAAsync("mfa-user", "ViewJobs")).Allowed);

        // The code is computed from the same secret; it is expected to be accepted once and
        // refused on the second attempt.
        var code = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();
        Assert.True(await mfa.ValidateMFACodeAsync("mfa-user", code));
        Assert.False(await mfa.ValidateMFACodeAsync("mfa-user", code));
        // A malformed code is refused, and so is any code for a user with no MFA secret.
        Assert.False(await mfa.ValidateMFACodeAsync("mfa-user", "000000x"));
        Assert.False(await mfa.ValidateMFACodeAsync("mfa-admin", "123456"));
        // With an empty TOTP the backup code is checked instead and is consumed, so after b-1 is
        // used only b-2 remains stored.
        Assert.True(await mfa.ValidateMFACodeAsync("mfa-user", "", "b-1"));
        Assert.False(await mfa.ValidateMFACodeAsync("mfa-user", "", "b-1"));
        Assert.Equal(new[] { "b-2" }, (await _fixture.Db.Users.GetAsync("mfa-user"))!.TwoFactorSettings!["backupCodes"]);

        // Status reports the method as totp and one backup code left, and the plain user is not
        // marked as required here.
        var status = await mfa.GetMFAStatusAsync("mfa-user");
        Assert.Equal((true, "totp", 1, false), (status.Enabled, status.Method, status.BackupCodesRemaining, status.Required));
        Assert.False(await mfa.HasMFAEnabledAsync("mfa-admin"));
    }
}
