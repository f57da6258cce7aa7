using System.Buffers.Text;
using System.Security.Cryptography;

namespace GalteVan.Core.Marketplace.Security;

/// <summary>
/// The device's ES256 key pair (P-256 with SHA-256), opened from MarketplaceConnectionStore.
/// Disposing it releases the private key.
/// </summary>
public sealed class MarketplaceDeviceIdentity : IDisposable
{
    private readonly ECDsa _key;

    internal MarketplaceDeviceIdentity(ECDsa key)
    {
        _key = key ?? throw new ArgumentNullException(nameof(key));
    }

    /// <summary>
    /// ES256 signature of the data: r and s as two 32-byte big-endian halves (IEEE P1363), the
    /// form JWS uses, so a server verifies it with any ES256 implementation.
    /// </summary>
    public byte[] Sign(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return _key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>Base64url without padding (RFC 7515 section 2).</summary>
    public static string Base64UrlEncode(ReadOnlySpan<byte> bytes) => Base64Url.EncodeToString(bytes);

    public void Dispose() => _key.Dispose();
}
