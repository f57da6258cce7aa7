using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GalteVan.Core.Marketplace.Security;

/// <summary>
/// Version 2 of the device proof: the bytes a device signs for one request. The server rebuilds
/// them from the request it received (method, path and query as sent, body bytes) and the proof
/// headers, and checks the signature with the key registered for the device.
/// </summary>
public static class MarketplaceDeviceProofV2
{
    public const string Version = "GALTEVAN-DEVICE-PROOF-V2";

    /// <summary>
    /// Seven lines joined by '\n': the version, the Unix timestamp in seconds, the nonce, the
    /// device id, the upper-case method, the path with query, and the base64url SHA-256 of the
    /// body (of no bytes when there is no body).
    /// </summary>
    public static byte[] BuildCanonicalPayload(
        long timestamp,
        string nonce,
        string deviceId,
        string method,
        string pathAndQuery,
        ReadOnlySpan<byte> body)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nonce);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        ArgumentException.ThrowIfNullOrWhiteSpace(pathAndQuery);
        var bodyHash = MarketplaceDeviceIdentity.Base64UrlEncode(SHA256.HashData(body));
        return Encoding.UTF8.GetBytes(string.Join(
            "\n",
            Version,
            timestamp.ToString(CultureInfo.InvariantCulture),
            nonce,
            deviceId,
            method.ToUpperInvariant(),
            pathAndQuery,
            bodyHash));
    }
}
