using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;

namespace Orion.Services.Security;

/// <summary>
/// RSA JWT key provisioning. Loads existing key material, or — when auto-generation is enabled — generates a new 2048-bit RSA pair and persists it so tokens survive restarts.
/// </summary>
public class JwtKeyService : IJwtKeyService
{
    private readonly string _privateKeyPath;

    private readonly string _publicKeyPath;

    private readonly bool _autoGenerateKeys;

    private RsaSecurityKey? _cachedKey;

    private readonly object _lock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="JwtKeyService" /> class.
    /// </summary>
    /// <param name="configuration">Framework configuration containing orion JWT key settings.</param>
    /// <exception cref="ArgumentNullException">Thrown when configuration is null.</exception>
    /// <exception cref="InvalidOperationException">Thrown when required JWT key configuration paths are missing.</exception>
    public JwtKeyService(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        _privateKeyPath = configuration["orion:authentication:jwt:privateKeyPath"]
            ?? throw new InvalidOperationException("Configuration 'orion:authentication:jwt:privateKeyPath' is required.");
        _publicKeyPath = configuration["orion:authentication:jwt:publicKeyPath"]
            ?? throw new InvalidOperationException("Configuration 'orion:authentication:jwt:publicKeyPath' is required.");
        _autoGenerateKeys = bool.TryParse(configuration["orion:authentication:jwt:autoGenerateKeys"], out var autoGen) && autoGen;
    }

    /// <summary>
    /// Retrieves the RSA signing key from cache or loads it from disk/generates on demand.
    /// </summary>
    /// <returns>The RSA security key used to sign JWT tokens.</returns>
    public RsaSecurityKey GetSigningKey()
    {
        if (_cachedKey is not null)
        {
            return _cachedKey;
        }

        lock (_lock)
        {
            _cachedKey ??= LoadRsaKeyAsync().GetAwaiter().GetResult();
            return _cachedKey;
        }
    }

    /// <summary>
    /// Asynchronously loads an RSA security key from disk, or generates and persists a new one when auto-generation is enabled.
    /// </summary>
    /// <param name="cancellationToken">Optional cancellation token for file operations.</param>
    /// <returns>An RSA security key for JWT signing.</returns>
    /// <exception cref="InvalidOperationException">Thrown when neither key file exists and autoGenerateKeys is false.</exception>
    public async Task<RsaSecurityKey> LoadRsaKeyAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(_privateKeyPath))
        {
            var pem = await File.ReadAllTextAsync(_privateKeyPath, cancellationToken).ConfigureAwait(false);
            var rsa = RSA.Create();
            ImportKey(rsa, pem);
            return new RsaSecurityKey(rsa);
        }

        if (File.Exists(_publicKeyPath))
        {
            var pem = await File.ReadAllTextAsync(_publicKeyPath, cancellationToken).ConfigureAwait(false);
            var rsa = RSA.Create();
            ImportKey(rsa, pem);
            return new RsaSecurityKey(rsa);
        }

        if (!_autoGenerateKeys)
        {
            throw new InvalidOperationException(
                $"JWT RSA keys are missing and auto-generation is disabled. Provide keys at '{_privateKeyPath}' and '{_publicKeyPath}', or enable 'orion:authentication:jwt:autoGenerateKeys' only in development environments.");
        }

        var newRsa = RSA.Create(2048);
        var privateDir = Path.GetDirectoryName(_privateKeyPath);
        if (!string.IsNullOrEmpty(privateDir))
        {
            Directory.CreateDirectory(privateDir);
        }

        var publicDir = Path.GetDirectoryName(_publicKeyPath);
        if (!string.IsNullOrEmpty(publicDir))
        {
            Directory.CreateDirectory(publicDir);
        }

        await File.WriteAllTextAsync(_privateKeyPath, newRsa.ExportPkcs8PrivateKeyPem(), cancellationToken).ConfigureAwait(false);
        await File.WriteAllTextAsync(_publicKeyPath, newRsa.ExportSubjectPublicKeyInfoPem(), cancellationToken).ConfigureAwait(false);

        SetPrivateKeyPermissions(_privateKeyPath);

        return new RsaSecurityKey(newRsa);
    }

    private static void ImportKey(RSA rsa, string keyText)
    {
        if (keyText.Contains("BEGIN ", StringComparison.OrdinalIgnoreCase))
        {
            rsa.ImportFromPem(keyText);
        }
        else
        {
            rsa.FromXmlString(keyText);
        }
    }

    private static void SetPrivateKeyPermissions(string filePath)
    {
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            File.SetUnixFileMode(filePath, UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
    }
}
