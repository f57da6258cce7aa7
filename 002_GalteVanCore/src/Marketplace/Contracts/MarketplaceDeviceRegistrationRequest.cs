using System.Security.Cryptography;

namespace GalteVan.Core.Marketplace.Contracts
{
    /// <summary>
    /// Represents the data provided by the device in an HTTP request when the device registers itself with the remote
    /// marketplace synchronization service.
    /// </summary>
    /// <param name="Label">
    /// The human-readable label associated with the device.
    /// </param>
    /// <param name="PublicKeyAlgorithm">
    /// The public key algorithm identifier.
    /// </param>
    /// <param name="PublicKeySpki">
    /// The SubjectPublicKeyInfo public key.
    /// </param>
    public sealed record MarketplaceDeviceRegistrationRequest(
        string Label,
        string PublicKeyAlgorithm,
        string PublicKeySpki);
}
