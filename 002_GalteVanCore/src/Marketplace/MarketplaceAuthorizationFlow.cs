/*
 * Builds a browser authorization request for the marketplace and checks the callback that returns
 * from it. Create makes a random state and a PKCE S256 verifier and challenge, and chooses between
 * a hosted authorization endpoint and the platform's own connect page. TryReadCallback must run on
 * the same instance, because the callback is accepted only when its state equals the State stored
 * here.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using GalteVan.Core.Marketplace.Security;

namespace GalteVan.Core.Marketplace;

public sealed class MarketplaceAuthorizationFlow
{
    public const string CallbackHost = "desktop.galtevan.example";
    public const string CallbackPath = "/marketplace/callback";
    public const string OfficialAuthorizationBaseUrl = "https://connect.galtevan.example";

    private MarketplaceAuthorizationFlow(
        string state,
        string codeVerifier,
        string codeChallenge,
        Uri authorizationUri)
    {
        State = state;
        CodeVerifier = codeVerifier;
        CodeChallenge = codeChallenge;
        AuthorizationUri = authorizationUri;
    }

    public string State { get; }
    public string CodeVerifier { get; }
    public string CodeChallenge { get; }
    public Uri AuthorizationUri { get; }

    /// <summary>
    /// The state comes from 32 random bytes and the verifier from 48, which Base64Url-encode to 64
    /// characters. The challenge is the Base64Url form of the verifier's SHA-256 hash, so only the
    /// hash appears in the URI. HTTPS platform URIs on the two listed hosts use the hosted base and
    /// OAuth path; any other platform URI keeps its own host with the desktop connect path.
    /// </summary>
    public static MarketplaceAuthorizationFlow Create(
        Uri platformBaseUri,
        MarketplaceConnectionState device)
    {
        ArgumentNullException.ThrowIfNull(platformBaseUri);
        ArgumentNullException.ThrowIfNull(device);

        var state = MarketplaceDeviceIdentity.Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        var codeVerifier = MarketplaceDeviceIdentity.Base64UrlEncode(RandomNumberGenerator.GetBytes(48));
        var challenge = MarketplaceDeviceIdentity.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
        const string redirectUri = "https://" + CallbackHost + CallbackPath;
        var usesHostedAuthorization = string.Equals(platformBaseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && (string.Equals(platformBaseUri.Host, "galtevan.example", StringComparison.OrdinalIgnoreCase)
                || string.Equals(platformBaseUri.Host, "www.galtevan.example", StringComparison.OrdinalIgnoreCase));
        var authorizationBase = usesHostedAuthorization
            ? new Uri(OfficialAuthorizationBaseUrl, UriKind.Absolute)
            : platformBaseUri;
        var authorizationPath = usesHostedAuthorization ? "/oauth/authorize" : "/marketplace/desktop/connect";
        var parameters = "?state=" + Uri.EscapeDataString(state) +
            "&codeChallenge=" + Uri.EscapeDataString(challenge) +
            "&codeChallengeMethod=S256" +
            "&deviceId=" + Uri.EscapeDataString(device.DeviceId) +
            "&publicKeySpki=" + Uri.EscapeDataString(device.DevicePublicKeySpki) +
            "&redirectUri=" + Uri.EscapeDataString(redirectUri);
        // The path starts with a slash, so it replaces any path the base URI already had.
        return new(state, codeVerifier, challenge, new Uri(authorizationBase, authorizationPath + parameters));
    }

    /// <summary>
    /// Returns false when the URI is not the expected callback, so the caller can ignore it.
    /// Returns true when the callback was handled, with error set on failure.
    /// </summary>
    public bool TryReadCallback(Uri uri, out string code, out string error)
    {
        code = string.Empty;
        error = string.Empty;
        if (uri == null || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, CallbackHost, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.AbsolutePath, CallbackPath, StringComparison.Ordinal))
        {
            return false;
        }
        var query = HttpUtility.ParseQueryString(uri.Query);
        var receivedState = query["state"] ?? string.Empty;
        // FixedTimeEquals returns false for inputs of different length, so an empty or missing
        // state is rejected.
        if (!CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(State),
            Encoding.UTF8.GetBytes(receivedState)))
        {
            error = "The marketplace authorization state did not match this GalteVan session.";
            return true;
        }
        // Code and error are read independently, so both can be non-empty; only when both are
        // blank is a generic error supplied.
        error = query["error"] ?? string.Empty;
        code = query["code"] ?? string.Empty;
        if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(error))
            error = "The marketplace did not return an authorization code.";
        return true;
    }
}
