/*
 * Talks to the marketplace server for one desktop device, whose connection state and signing
 * identity are loaded from the connection store when the client is built. Authorized calls go
 * through SendAuthorizedWithRefreshAsync: it refreshes a stale token first, then sends a request
 * from CreateDeviceBoundRequest carrying a bearer token, the device id and a signature over
 * method, path-and-query and the exact body bytes. A first 401 forces one refresh and a single
 * retry. Refreshes are serialized by a static gate shared by all instances, and every token
 * response is checked against the device id before it is saved. Response bodies and downloads are
 * read under byte caps, and files reach their final path through a temporary file that is then
 * moved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Marketplace.Contracts;
using GalteVan.Core.Marketplace.Security;

namespace GalteVan.Core.Marketplace;

/// <summary>
/// Desktop-only production client. It deliberately does not expose signal upload
/// or legacy marketplace operations. Every request carries a per-device access
/// JWT and a canonical method/path/body proof signed by the local device key.
/// </summary>
public sealed class MarketplacePlatformClient : IDisposable
{
    /// <summary>
    /// Enforced twice: against Content-Length when the server sends one, and again while streaming,
    /// because the header can be absent.
    /// </summary>
    private const long MaximumAgentPackageBytes = 2L * 1024 * 1024;
    private const long MaximumLlmGuideBytes = 512L * 1024;
    /// <summary>
    /// 64 KiB limit on a serialized request body, checked in SerializeBoundedJsonBody before
    /// anything is signed or sent.
    /// </summary>
    internal const int MaximumJsonRequestBytes = 64 * 1024;
    /// <summary>
    /// Caps every success or error body that is buffered in memory, not just JSON ones.
    /// </summary>
    internal const long MaximumJsonResponseBytes = 2L * 1024 * 1024;
    /// <summary>
    /// These five headers carry the device id and the version-2 proof built in AddDeviceProof.
    /// </summary>
    private const string DeviceIdHeader = "X-Hyperion-Device-Id";
    private const string ProofVersionHeader = "X-Hyperion-Device-Proof-Version";
    private const string ProofTimestampHeader = "X-Hyperion-Device-Proof-Timestamp";
    private const string ProofNonceHeader = "X-Hyperion-Device-Proof-Nonce";
    private const string ProofSignatureHeader = "X-Hyperion-Device-Proof-Signature";
    /// <summary>
    /// The refresh call is device-signed but sent without a bearer token, because the access token
    /// may already have expired.
    /// </summary>
    private const string RefreshPath = "/api/v1/marketplace/desktop/token/refresh";
    /// <summary>
    /// Static, so one refresh at a time across every client instance in the process, not just per
    /// instance.
    /// </summary>
    private static readonly SemaphoreSlim RefreshGate = new(1, 1);

    private readonly HttpClient _http;
    private readonly MarketplaceConnectionStore _store;
    private readonly MarketplaceConnectionState _state;
    private readonly MarketplaceDeviceIdentity _identity;
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching on read.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The order matters: state must be loaded or created before the identity can be opened from
    /// it. With the built-in handler, redirects are returned as non-success responses instead of
    /// being followed, so requests stay on the address checked by HasSameOrigin. A supplied handler
    /// is owned and disposed by the client.
    /// </summary>
    public MarketplacePlatformClient(Uri baseUri, MarketplaceConnectionStore? store = null, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        _store = store ?? new MarketplaceConnectionStore(null);
        _state = _store.LoadOrCreate();
        _identity = _store.OpenIdentity(_state);
        _http = handler is null
            ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            : new HttpClient(handler, disposeHandler: true);
        _http.BaseAddress = baseUri;
        _http.Timeout = TimeSpan.FromSeconds(30);
    }

    public MarketplaceConnectionState ConnectionState => _state;
    /// <summary>
    /// A token counts as usable only if it has more than one minute left, so it is renewed early.
    /// Example: expiry 12:00:30 and now 11:59:45 leaves 45 seconds, which gives false.
    /// </summary>
    public bool HasUsableAuthorization =>
        !string.IsNullOrWhiteSpace(_store.GetAccessToken(_state)) &&
        _state.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1);

    /// <summary>Refreshes the local desktop authorization if its stored refresh token remains valid.</summary>
    public Task<bool> TryRefreshAuthorizationAsync(CancellationToken cancellationToken = default)
        => RefreshAuthorizationAsync(force: false, failedAccessToken: null, cancellationToken);

    /// <summary>Exchanges the PKCE authorization code for desktop-bound marketplace tokens.</summary>
    public async Task<MarketplaceDesktopTokenResponse> ExchangeCodeAsync(string code, string codeVerifier, CancellationToken cancellationToken = default)
    {
        // This call goes straight to HttpClient without a bearer token or device proof. The device
        // id in the body is what ValidateAndSaveToken later checks the returned token against.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/marketplace/desktop/token")
        {
            Content = JsonContent.Create(
                new MarketplaceDesktopTokenRequest(code, codeVerifier, _state.DeviceId),
                options: _json)
        };
        // Only headers are awaited here; ReadAsync then reads the body under the size cap.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        var token = await ReadAsync<MarketplaceDesktopTokenResponse>(response, cancellationToken).ConfigureAwait(false);
        ValidateAndSaveToken(token);
        return token;
    }

    public Task<IReadOnlyList<MarketplaceAgentLibraryItem>> GetLibraryAsync(CancellationToken cancellationToken = default)
        => SendAsync<IReadOnlyList<MarketplaceAgentLibraryItem>>(HttpMethod.Get, "/api/v1/marketplace/desktop/library", null, cancellationToken);

    public Task<MarketplacePublisherAccessDescriptor> GetPublisherAccessAsync(Guid listingPublicId, CancellationToken cancellationToken = default)
        => SendAsync<MarketplacePublisherAccessDescriptor>(HttpMethod.Post, $"/api/v1/marketplace/desktop/publishers/{listingPublicId:D}/relay-access", null, cancellationToken);

    /// <summary>
    /// Sends the machine name, the fixed algorithm label "ES256" and the public key stored in the
    /// connection state.
    /// </summary>
    public Task<MarketplaceDeviceRegistrationResponse> RegisterDeviceAsync(Guid listingPublicId, CancellationToken cancellationToken = default)
        => SendAsync<MarketplaceDeviceRegistrationResponse>(
            HttpMethod.Post,
            $"/api/v1/marketplace/desktop/listings/{listingPublicId:D}/devices/register",
            new MarketplaceDeviceRegistrationRequest(Environment.MachineName, "ES256", _state.DevicePublicKeySpki),
            cancellationToken);

    public Task<MarketplaceBuyerAccessDescriptor> GetBuyerAccessAsync(Guid listingPublicId, CancellationToken cancellationToken = default)
        => SendAsync<MarketplaceBuyerAccessDescriptor>(
            HttpMethod.Get,
            $"/api/v1/marketplace/desktop/listings/{listingPublicId:D}/relay-access",
            null,
            cancellationToken);

    public Task<IReadOnlyList<MarketplaceSigningKeyDescriptor>> GetSigningKeysAsync(CancellationToken cancellationToken = default)
        => SendAsync<IReadOnlyList<MarketplaceSigningKeyDescriptor>>(HttpMethod.Get, "/api/v1/marketplace/desktop/signing-keys", null, cancellationToken);

    /// <summary>
    /// The download URL may be relative or absolute. CreateDeviceBoundRequest resolves it against
    /// the base address and rejects any other origin. Returns the path of the saved package.
    /// </summary>
    public async Task<string> DownloadAgentPackageAsync(MarketplaceAgentLibraryItem agent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(agent);
        if (string.IsNullOrWhiteSpace(agent.PackageDownloadUrl))
            throw new InvalidOperationException("This listing does not have a downloadable risk package.");

        using var response = await SendAuthorizedWithRefreshAsync(HttpMethod.Get, agent.PackageDownloadUrl, null, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            await ThrowFailureAsync(response, cancellationToken).ConfigureAwait(false);
        // The pattern `is > Max` lets a missing Content-Length through; the streaming loop still
        // enforces the cap.
        if (response.Content.Headers.ContentLength is > MaximumAgentPackageBytes)
            throw new InvalidDataException("The marketplace risk package exceeds the supported size.");

        // One folder per listing, named with the GUID in "N" form (32 hex digits, no hyphens).
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalteVan", "Marketplace", "Packages", agent.ListingPublicId.ToString("N"));
        Directory.CreateDirectory(directory);
        // The file name is a hash of the version string, so any version text yields a
        // fixed-length, path-safe name. Downloading the same version again overwrites the earlier
        // file.
        var destination = Path.Combine(directory, GetArtifactVersionKey(agent.ListingVersion) + ".hpxpkg");
        // The destination never holds a partial download. On success the move removes the
        // temporary file, so the finally block only cleans up after a failure.
        var temporary = destination + ".tmp";
        try
        {
            await DownloadToFileWithLimitAsync(response.Content, temporary, MaximumAgentPackageBytes, "The marketplace risk package exceeds the supported size.", cancellationToken).ConfigureAwait(false);
            File.Move(temporary, destination, overwrite: true);
            return destination;
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Returns null when the listing has no guide. Throws when a guide exists but this entitlement
    /// cannot download it. The expected hash is checked before any network call.
    /// </summary>
    public async Task<string?> DownloadLlmGuideAsync(MarketplaceAgentLibraryItem agent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(agent);
        if (!agent.HasLlmGuide) return null;
        if (!agent.CanDownloadLlmGuide || string.IsNullOrWhiteSpace(agent.LlmGuideDownloadUrl))
            throw new InvalidOperationException("This entitlement does not include the optional LLM monitoring guide.");
        // Only the length is checked here; non-hex characters make FixedHexEquals return false
        // later.
        if (string.IsNullOrWhiteSpace(agent.LlmGuideSha256) || agent.LlmGuideSha256.Length != 64)
            throw new InvalidDataException("The marketplace LLM guide hash is missing.");

        using var response = await SendAuthorizedWithRefreshAsync(HttpMethod.Get, agent.LlmGuideDownloadUrl, null, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            await ThrowFailureAsync(response, cancellationToken).ConfigureAwait(false);
        if (response.Content.Headers.ContentLength is > MaximumLlmGuideBytes)
            throw new InvalidDataException("The marketplace LLM guide exceeds the supported size.");

        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalteVan", "Marketplace", "Packages", agent.ListingPublicId.ToString("N"));
        Directory.CreateDirectory(directory);
        var destination = Path.Combine(directory, GetArtifactVersionKey(agent.ListingVersion) + ".llm.md");
        var temporary = destination + ".tmp";
        try
        {
            await DownloadToFileWithLimitAsync(response.Content, temporary, MaximumLlmGuideBytes, "The marketplace LLM guide exceeds the supported size.", cancellationToken).ConfigureAwait(false);
            // The hash is computed from the written temporary file. A mismatch throws before the
            // move, so an earlier destination file is left untouched and the temporary file is
            // deleted.
            var actual = SHA256.HashData(await File.ReadAllBytesAsync(temporary, cancellationToken).ConfigureAwait(false));
            if (!FixedHexEquals(agent.LlmGuideSha256, actual))
                throw new CryptographicException("The marketplace LLM guide hash is invalid.");
            File.Move(temporary, destination, overwrite: true);
            return destination;
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>PULL ONLY: The server never initiates a connection to the desktop.</summary>
    public Task<IReadOnlyList<MarketplaceBotCommand>> GetCommandsAsync(long afterSequence, CancellationToken cancellationToken = default)
        => SendAsync<IReadOnlyList<MarketplaceBotCommand>>(
            HttpMethod.Get,
            $"/api/v1/marketplace/desktop/commands?afterSequence={afterSequence.ToString(CultureInfo.InvariantCulture)}",
            null,
            cancellationToken);

    /// <summary>
    /// No response body is parsed; a non-success status throws with the server detail.
    /// </summary>
    public Task SendHeartbeatAsync(MarketplaceBotHeartbeat heartbeat, CancellationToken cancellationToken = default)
        => SendNoContentAsync(HttpMethod.Post, "/api/v1/marketplace/desktop/runtime/heartbeat", heartbeat, cancellationToken);

    public Task AcknowledgeCommandAsync(MarketplaceCommandAcknowledgement acknowledgement, CancellationToken cancellationToken = default)
        => SendNoContentAsync(HttpMethod.Post, "/api/v1/marketplace/desktop/commands/acknowledge", acknowledgement, cancellationToken);

    /// <summary>
    /// Leaves clearing the stored authorization to the store; the device identity stays open for a
    /// later ExchangeCodeAsync.
    /// </summary>
    public void Disconnect() => _store.ClearAuthorization(_state);

    /// <summary>
    /// The response is disposed once the typed body has been read or the failure thrown.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedWithRefreshAsync(method, path, body, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<T>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Like SendAsync but only checks the status, with no body deserialization.
    /// </summary>
    private async Task SendNoContentAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var response = await SendAuthorizedWithRefreshAsync(method, path, body, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            await ThrowFailureAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The caller owns and must dispose the returned response. A proactive refresh is tried only
    /// when a refresh token exists; otherwise the send proceeds and CreateDeviceBoundRequest throws
    /// if there is no access token.
    /// </summary>
    private async Task<HttpResponseMessage> SendAuthorizedWithRefreshAsync(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken cancellationToken)
    {
        if (!HasUsableAuthorization && !string.IsNullOrWhiteSpace(_store.GetRefreshToken(_state)))
            await RefreshAuthorizationAsync(force: false, failedAccessToken: null, cancellationToken).ConfigureAwait(false);

        // At most two sends. A 401 on attempt 0 forces a refresh; if that succeeds, attempt 1 runs
        // and its response is returned whatever its status. If the refresh returns false, the
        // original 401 is returned.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Remembers which token this send used, so the refresh can tell whether another caller
            // has already replaced it.
            var accessTokenBeforeSend = _store.GetAccessToken(_state);
            // Rebuilt on each attempt so it picks up the new token with a fresh timestamp, nonce
            // and signature; a request message cannot be sent twice.
            using var request = CreateRequest(method, path, body);
            var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            if (response.StatusCode != HttpStatusCode.Unauthorized || attempt != 0)
                return response;

            bool refreshed;
            try
            {
                refreshed = await RefreshAuthorizationAsync(
                    force: true,
                    failedAccessToken: accessTokenBeforeSend,
                    cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // The 401 response would otherwise never be disposed, because the exception
                // replaces it as the result.
                response.Dispose();
                throw;
            }

            if (!refreshed)
                return response;

            response.Dispose();
        }

        // The loop returns on attempt 1 in every case, so this line runs only if the loop bounds
        // change.
        throw new InvalidOperationException("The marketplace authorization retry did not complete.");
    }

    /// <summary>
    /// Double-checked: a fast path outside the gate, then a re-check inside it, because another
    /// waiter may have refreshed while this one waited.
    /// </summary>
    private async Task<bool> RefreshAuthorizationAsync(
        bool force,
        string? failedAccessToken,
        CancellationToken cancellationToken)
    {
        if (!force && HasUsableAuthorization)
            return true;

        await RefreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var currentAccessToken = _store.GetAccessToken(_state);
            if (!force && HasUsableAuthorization)
                return true;
            // A forced refresh is skipped when the failed token differs from the current usable
            // one. Example: two calls get 401 with token A; the first refreshes to B; the second
            // sees A differs from B, returns true and retries with B.
            if (force &&
                !string.IsNullOrWhiteSpace(failedAccessToken) &&
                !string.Equals(failedAccessToken, currentAccessToken, StringComparison.Ordinal) &&
                HasUsableAuthorization)
                return true;

            var refreshToken = _store.GetRefreshToken(_state);
            // With no refresh token nothing can renew access. A forced call also clears the stored
            // authorization, since the server has just rejected it.
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                if (force) _store.ClearAuthorization(_state);
                return false;
            }

            using var request = CreateDeviceBoundRequest(
                HttpMethod.Post,
                RefreshPath,
                new MarketplaceDesktopRefreshTokenRequest(refreshToken, _state.DeviceId),
                includeAuthorization: false);
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var detail = await ReadFailureDetailAsync(response, cancellationToken).ConfigureAwait(false);
                // Only the two explicit rejection codes clear the stored tokens. Other failures,
                // such as 5xx or unparsable bodies, throw and keep the tokens for a later attempt.
                if (IsDefinitiveRefreshRejection(response.StatusCode, detail))
                {
                    _store.ClearAuthorization(_state);
                    return false;
                }

                throw CreateFailureException(response, detail);
            }

            var token = await ReadAsync<MarketplaceDesktopTokenResponse>(response, cancellationToken).ConfigureAwait(false);
            ValidateAndSaveToken(token);
            return true;
        }
        finally
        {
            RefreshGate.Release();
        }
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path, object? body) =>
        CreateDeviceBoundRequest(method, path, body, includeAuthorization: true);

    private HttpRequestMessage CreateDeviceBoundRequest(
        HttpMethod method,
        string path,
        object? body,
        bool includeAuthorization)
    {
        // The body is serialized once, and the same bytes are both signed and sent, so the
        // signature matches what the server receives. A null body gives an empty array and no
        // Content.
        var serializedBody = SerializeBoundedJsonBody(body);
        // An absolute path replaces the base address entirely, which is why the origin check
        // follows.
        var address = new Uri(_http.BaseAddress!, path);
        if (!HasSameOrigin(_http.BaseAddress!, address))
            throw new InvalidOperationException("Marketplace-authenticated downloads must remain on the configured Marketplace server.");
        // Compares the unescaped path without regard to case, so percent-encoded spellings of the
        // signals path are caught as well.
        if (IsLegacySignalsNamespace(address))
            throw new InvalidOperationException("Marketplace desktop requests cannot use the legacy signals API.");
        var request = new HttpRequestMessage(method, address);
        if (includeAuthorization)
        {
            var accessToken = _store.GetAccessToken(_state);
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                // Disposed here because the request will not be returned to a caller.
                request.Dispose();
                throw new InvalidOperationException("Connect GalteVan to the marketplace first.");
            }

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        request.Headers.TryAddWithoutValidation(DeviceIdHeader, _state.DeviceId);
        AddDeviceProof(request, address, serializedBody);
        if (body is not null)
        {
            var content = new ByteArrayContent(serializedBody);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            request.Content = content;
        }
        return request;
    }

    /// <summary>
    /// Both tokens must be non-blank and at most 16384 characters, the expiry must lie in the
    /// future, and the device id must match exactly (ordinal) before anything is saved.
    /// </summary>
    private void ValidateAndSaveToken(MarketplaceDesktopTokenResponse token)
    {
        ArgumentNullException.ThrowIfNull(token);
        if (!string.Equals(token.DeviceId, _state.DeviceId, StringComparison.Ordinal))
            throw new InvalidOperationException("The marketplace authorized a different device.");
        if (string.IsNullOrWhiteSpace(token.AccessToken) || token.AccessToken.Length > 16384 ||
            string.IsNullOrWhiteSpace(token.RefreshToken) || token.RefreshToken.Length > 16384 ||
            token.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow)
            throw new InvalidDataException("The marketplace returned an invalid desktop token.");

        _store.SaveAuthorization(_state, token.AccessToken, token.AccessTokenExpiresAtUtc, token.RefreshToken);
    }

    private static bool HasSameOrigin(Uri expected, Uri candidate) =>
        expected is not null && candidate is not null &&
        string.Equals(expected.Scheme, candidate.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(expected.IdnHost, candidate.IdnHost, StringComparison.OrdinalIgnoreCase) &&
        expected.Port == candidate.Port;

    private static bool IsLegacySignalsNamespace(Uri address)
    {
        var path = Uri.UnescapeDataString(address.AbsolutePath);
        return string.Equals(path, "/api/v1/marketplace/signals", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWith("/api/v1/marketplace/signals/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An oversized body is wiped before it is discarded, because it may contain refresh tokens.
    /// </summary>
    private byte[] SerializeBoundedJsonBody(object? body)
    {
        if (body is null) return [];
        var encoded = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), _json);
        if (encoded.Length > MaximumJsonRequestBytes)
        {
            CryptographicOperations.ZeroMemory(encoded);
            throw new InvalidDataException("The Marketplace JSON request exceeds the supported size.");
        }
        return encoded;
    }

    /// <summary>
    /// The proof signs the Unix-seconds timestamp, a random 16-byte nonce, the device id, the
    /// method, the path with query and the body. Working buffers are zeroed afterwards; the header
    /// strings built from them remain.
    /// </summary>
    private void AddDeviceProof(HttpRequestMessage request, Uri address, ReadOnlySpan<byte> bodyBytes)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonceBytes = RandomNumberGenerator.GetBytes(16);
        byte[]? canonical = null;
        byte[]? signature = null;
        try
        {
            var nonce = MarketplaceDeviceIdentity.Base64UrlEncode(nonceBytes);
            canonical = MarketplaceDeviceProofV2.BuildCanonicalPayload(
                timestamp,
                nonce,
                _state.DeviceId,
                method: request.Method.Method,
                pathAndQuery: address.PathAndQuery,
                body: bodyBytes);
            signature = _identity.Sign(canonical);
            request.Headers.TryAddWithoutValidation(ProofVersionHeader, "2");
            request.Headers.TryAddWithoutValidation(ProofTimestampHeader,
                timestamp.ToString(CultureInfo.InvariantCulture));
            request.Headers.TryAddWithoutValidation(ProofNonceHeader, nonce);
            request.Headers.TryAddWithoutValidation(ProofSignatureHeader,
                MarketplaceDeviceIdentity.Base64UrlEncode(signature));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(nonceBytes);
            if (canonical is not null) CryptographicOperations.ZeroMemory(canonical);
            if (signature is not null) CryptographicOperations.ZeroMemory(signature);
        }
    }

    /// <summary>
    /// A non-success status throws with the server detail. A JSON literal null becomes "empty
    /// response", and malformed JSON is rethrown as InvalidDataException.
    /// </summary>
    private async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
            await ThrowFailureAsync(response, cancellationToken).ConfigureAwait(false);

        var bytes = await ReadContentWithLimitAsync(response.Content, MaximumJsonResponseBytes, "The marketplace JSON response exceeds the supported size.", cancellationToken).ConfigureAwait(false);
        try
        {
            return JsonSerializer.Deserialize<T>(bytes, _json)
                ?? throw new InvalidOperationException("The marketplace returned an empty response.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The marketplace returned invalid JSON.", exception);
        }
    }

    private static async Task ThrowFailureAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var detail = await ReadFailureDetailAsync(response, cancellationToken).ConfigureAwait(false);
        throw CreateFailureException(response, detail);
    }

    private static async Task<string> ReadFailureDetailAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var content = await ReadContentWithLimitAsync(response.Content, MaximumJsonResponseBytes, "The marketplace error response exceeds the supported size.", cancellationToken).ConfigureAwait(false);
        return Encoding.UTF8.GetString(content);
    }

    /// <summary>
    /// Detail is cut to 1000 characters so large error bodies do not bloat the message; the status
    /// code is kept on the exception.
    /// </summary>
    private static HttpRequestException CreateFailureException(HttpResponseMessage response, string detail)
    {
        if (detail.Length > 1_000) detail = detail[..1_000];
        return new HttpRequestException(
            $"Marketplace request failed ({(int)response.StatusCode}): {detail}",
            inner: null,
            response.StatusCode);
    }

    /// <summary>
    /// True only for 400, 401 or 403 together with a JSON object whose string "code" is one of the
    /// two values. Example: 401 with {"code":"invalid_refresh_token"} is true; 503 is false; 401
    /// with plain text fails to parse and gives false.
    /// </summary>
    private static bool IsDefinitiveRefreshRejection(HttpStatusCode statusCode, string detail)
    {
        if (statusCode is
            not HttpStatusCode.BadRequest and
            not HttpStatusCode.Unauthorized and
            not HttpStatusCode.Forbidden)
            return false;

        try
        {
            using var document = JsonDocument.Parse(detail);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("code", out var code) &&
                   code.ValueKind == JsonValueKind.String &&
                   (string.Equals(code.GetString(), "invalid_refresh_token", StringComparison.Ordinal) ||
                    string.Equals(code.GetString(), "refresh_token_replayed", StringComparison.Ordinal));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// SHA-256 of the UTF-8 version, first 20 hex characters (80 bits), lowercased. A null version
    /// hashes as empty.
    /// </summary>
    private static string GetArtifactVersionKey(string version) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(version ?? string.Empty)))[..20].ToLowerInvariant();

    /// <summary>
    /// FileMode.Create truncates any leftover temporary file. The limit is checked before each
    /// write, so at most maximumBytes reach disk. A partial file left by a throw is deleted by the
    /// caller's finally block.
    /// </summary>
    private static async Task DownloadToFileWithLimitAsync(
        HttpContent content,
        string destination,
        long maximumBytes,
        string sizeError,
        CancellationToken cancellationToken)
    {
        await using var input = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 81_920, useAsync: true);
        var buffer = new byte[81_920];
        long total = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            if (total > maximumBytes) throw new InvalidDataException(sizeError);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rejects early on Content-Length when present, then counts actual bytes, since the header may
    /// be missing.
    /// </summary>
    internal static async Task<byte[]> ReadContentWithLimitAsync(HttpContent content, long maximumBytes, string sizeError, CancellationToken cancellationToken)
    {
        if (content.Headers.ContentLength > maximumBytes) throw new InvalidDataException(sizeError);
        await using var input = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[81_920];
        long total = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            if (total > maximumBytes) throw new InvalidDataException(sizeError);
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// FromHexString accepts either letter case. Invalid hex gives false rather than throwing, and
    /// FixedTimeEquals returns false when the lengths differ.
    /// </summary>
    private static bool FixedHexEquals(string expectedHex, byte[] actual)
    {
        try { return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expectedHex), actual); }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Disposes the identity and the HttpClient (and with it the handler); the store is not
    /// disposed here.
    /// </summary>
    public void Dispose()
    {
        _identity.Dispose();
        _http.Dispose();
    }
}
