using Microsoft.IdentityModel.Tokens;
using OElite;
using System.Threading;
using System.Threading.Tasks;

namespace Orion.Services.Security
{
    /// <summary>
    /// Service for retrieving JWT signing keys
    /// </summary>
    public interface IJwtKeyService
    {
        /// <summary>
        /// Gets the signing key.
        /// </summary>
        RsaSecurityKey GetSigningKey();

        /// <summary>
        /// Asynchronous retrieval of the signing key
        /// </summary>
        Task<RsaSecurityKey> LoadRsaKeyAsync(CancellationToken cancellationToken = default);
    }
}
