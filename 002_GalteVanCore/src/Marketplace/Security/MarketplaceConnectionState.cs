using System.Text.Json.Serialization;

namespace GalteVan.Core.Marketplace.Security;

/// <summary>
/// This desktop's marketplace identity as MarketplaceConnectionStore keeps it on disk: the device
/// id and public key are plain; the private key and the tokens are held in their stored (protected)
/// form and are read only through the store.
/// </summary>
public sealed class MarketplaceConnectionState
{
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>Base64 of the device's ES256 SubjectPublicKeyInfo.</summary>
    public string DevicePublicKeySpki { get; init; } = string.Empty;

    /// <summary>MinValue when no access token is stored.</summary>
    public DateTimeOffset AccessTokenExpiresAtUtc { get; set; }

    [JsonInclude]
    internal string? StoredDevicePrivateKey { get; set; }

    [JsonInclude]
    internal string? StoredAccessToken { get; set; }

    [JsonInclude]
    internal string? StoredRefreshToken { get; set; }
}
