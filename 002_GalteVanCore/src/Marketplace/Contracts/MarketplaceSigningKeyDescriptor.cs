using System.Security.Cryptography;

namespace GalteVan.Core.Marketplace.Contracts
{
    /// <summary>
    /// Represents a public signing key of the remote marketplace synchronization service.
    /// </summary>
    /// <param name="KeyId">
    /// The key identifier of the signing key.
    /// </param>
    /// <param name="PublicKeySpki">
    /// The SPKI-encoded public key.
    /// </param>
    public sealed record MarketplaceSigningKeyDescriptor(
        string KeyId,
        string PublicKeySpki);
}
