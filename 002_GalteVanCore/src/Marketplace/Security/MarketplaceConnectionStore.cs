using System.Security.Cryptography;
using System.Text.Json;
using GalteVan.Core.Security;

namespace GalteVan.Core.Marketplace.Security;

/// <summary>
/// Keeps this desktop's marketplace identity in one JSON file (by default under the user's local
/// application data): the device id, its ES256 key pair and the desktop tokens. The private key and
/// the tokens are protected with LocalSecretProtector (DPAPI, current Windows user); off Windows,
/// where only the tests run, they are stored as given, which UnprotectIfProtected reads back
/// unchanged. Every change is written before the call returns.
/// </summary>
public sealed class MarketplaceConnectionStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly object _gate = new();
    private readonly string _path;

    public MarketplaceConnectionStore(string? path)
    {
        _path = string.IsNullOrWhiteSpace(path)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalteVan", "Marketplace", "connection.json")
            : path;
    }

    /// <summary>
    /// Reads the stored identity, or makes a new device (random id, new P-256 key pair, no tokens)
    /// and stores it when there is none. A file that cannot be read throws rather than being
    /// replaced, so the desktop never silently becomes a different device.
    /// </summary>
    public MarketplaceConnectionState LoadOrCreate()
    {
        lock (_gate)
        {
            if (File.Exists(_path))
            {
                try
                {
                    var stored = JsonSerializer.Deserialize<MarketplaceConnectionState>(File.ReadAllText(_path), JsonOptions);
                    if (stored is null || string.IsNullOrWhiteSpace(stored.DeviceId) ||
                        string.IsNullOrWhiteSpace(stored.DevicePublicKeySpki) ||
                        string.IsNullOrWhiteSpace(stored.StoredDevicePrivateKey))
                        throw new InvalidDataException("The marketplace connection file has no device identity.");
                    return stored;
                }
                catch (Exception exception) when (exception is JsonException or InvalidDataException or IOException)
                {
                    throw new InvalidOperationException(
                        "The marketplace device identity is unreadable. Connecting is blocked so this desktop does not become a different device.",
                        exception);
                }
            }

            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var privateKey = key.ExportPkcs8PrivateKey();
            try
            {
                var state = new MarketplaceConnectionState
                {
                    DeviceId = Guid.NewGuid().ToString("D"),
                    DevicePublicKeySpki = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
                    AccessTokenExpiresAtUtc = DateTimeOffset.MinValue,
                    StoredDevicePrivateKey = Protect(Convert.ToBase64String(privateKey))
                };
                Save(state);
                return state;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(privateKey);
            }
        }
    }

    /// <summary>
    /// The device key of the state, for signing. Throws when the stored key cannot be unprotected
    /// (another Windows user or machine).
    /// </summary>
    public MarketplaceDeviceIdentity OpenIdentity(MarketplaceConnectionState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var encoded = LocalSecretProtector.UnprotectIfProtected(state.StoredDevicePrivateKey);
        if (string.IsNullOrEmpty(encoded))
            throw new InvalidOperationException("The marketplace device key cannot be opened by this user.");

        var privateKey = Convert.FromBase64String(encoded);
        var key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(privateKey, out _);
            return new MarketplaceDeviceIdentity(key);
        }
        catch
        {
            key.Dispose();
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    /// <summary>Null when none is stored or it cannot be unprotected.</summary>
    public string? GetAccessToken(MarketplaceConnectionState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var token = LocalSecretProtector.UnprotectIfProtected(state.StoredAccessToken);
        return token.Length == 0 ? null : token;
    }

    /// <summary>Null when none is stored or it cannot be unprotected.</summary>
    public string? GetRefreshToken(MarketplaceConnectionState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var token = LocalSecretProtector.UnprotectIfProtected(state.StoredRefreshToken);
        return token.Length == 0 ? null : token;
    }

    public void SaveAuthorization(
        MarketplaceConnectionState state,
        string accessToken,
        DateTimeOffset accessTokenExpiresAtUtc,
        string refreshToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);
        lock (_gate)
        {
            state.StoredAccessToken = Protect(accessToken);
            state.StoredRefreshToken = Protect(refreshToken);
            state.AccessTokenExpiresAtUtc = accessTokenExpiresAtUtc;
            Save(state);
        }
    }

    /// <summary>Forgets both tokens; the device identity stays.</summary>
    public void ClearAuthorization(MarketplaceConnectionState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (_gate)
        {
            state.StoredAccessToken = null;
            state.StoredRefreshToken = null;
            state.AccessTokenExpiresAtUtc = DateTimeOffset.MinValue;
            Save(state);
        }
    }

    private static string Protect(string value) =>
        OperatingSystem.IsWindows() ? LocalSecretProtector.Protect(value) : value;

    private void Save(MarketplaceConnectionState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        // Written to a side file and moved over the old one, so a crash leaves the old or the new
        // identity, never half of one.
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(state, JsonOptions));
        File.Move(temporary, _path, overwrite: true);
    }
}
