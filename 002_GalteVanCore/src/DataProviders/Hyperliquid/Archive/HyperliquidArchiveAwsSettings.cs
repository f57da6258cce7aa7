/*
 * Stores a credential settings object as indented JSON under the user's Documents folder. Before
 * writing, the secret key and session token are encrypted for the current Windows user with
 * ProtectedData and then base64-encoded. Load reverses this, and any failure on the way returns a
 * default, disabled instance instead of throwing. TryLoadCredentials builds on Load and yields a
 * value struct only when the settings are enabled and both the key id and the secret are present.
 * The private stored type is the on-disk shape, so the plaintext secret properties of the public
 * type are never serialized themselves.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GalteVan.Core.DataProviders.Hyperliquid.Archive;

public sealed class HyperliquidArchiveAwsSettings
{
    private const string SettingsFileName = "hyperliquid_archive_aws.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public bool IsEnabled { get; set; }
    public string? AccessKeyId { get; set; }
    public string? SecretAccessKey { get; set; }
    public string? SessionToken { get; set; }
    public string? Profile { get; set; }

    /// <summary>
    /// Session token and profile are optional; only the enabled flag, key id and secret decide
    /// whether credentials can be handed out.
    /// </summary>
    public bool HasCredentialPair =>
        IsEnabled &&
        !string.IsNullOrWhiteSpace(AccessKeyId) &&
        !string.IsNullOrWhiteSpace(SecretAccessKey);

    public static HyperliquidArchiveAwsSettings Load()
    {
        // The bare catch turns any read, JSON or decryption failure into defaults, so a corrupt
        // file looks the same as an absent one.
        try
        {
            var path = GetSettingsPath();
            if (!File.Exists(path))
                return new HyperliquidArchiveAwsSettings();

            var stored = JsonSerializer.Deserialize<StoredHyperliquidArchiveAwsSettings>(
                File.ReadAllText(path),
                JsonOptions);
            if (stored == null)
                return new HyperliquidArchiveAwsSettings();

            return new HyperliquidArchiveAwsSettings
            {
                IsEnabled = stored.IsEnabled,
                AccessKeyId = stored.AccessKeyId?.Trim(),
                SecretAccessKey = Unprotect(stored.ProtectedSecretAccessKey),
                SessionToken = Unprotect(stored.ProtectedSessionToken),
                Profile = stored.Profile?.Trim()
            };
        }
        catch
        {
            return new HyperliquidArchiveAwsSettings();
        }
    }

    /// <summary>
    /// Rewrites the whole file each time. A blank secret or token becomes null through Protect, so
    /// saving one erases the value stored before.
    /// </summary>
    public static void Save(HyperliquidArchiveAwsSettings settings)
    {
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));

        var path = GetSettingsPath();
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var stored = new StoredHyperliquidArchiveAwsSettings
        {
            IsEnabled = settings.IsEnabled,
            AccessKeyId = settings.AccessKeyId?.Trim(),
            ProtectedSecretAccessKey = Protect(settings.SecretAccessKey),
            ProtectedSessionToken = Protect(settings.SessionToken),
            Profile = settings.Profile?.Trim()
        };

        File.WriteAllText(path, JsonSerializer.Serialize(stored, JsonOptions));
    }

    public static void Delete()
    {
        var path = GetSettingsPath();
        if (File.Exists(path))
            File.Delete(path);
    }

    public static string GetSettingsPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "GalteVan",
            "Settings",
            SettingsFileName);
    }

    /// <summary>
    /// Goes through Load, so a missing or unreadable file gives false with a default struct; the
    /// values are trimmed again before they are returned.
    /// </summary>
    public static bool TryLoadCredentials(out HyperliquidArchiveAwsCredentialValues credentials)
    {
        var settings = Load();
        if (!settings.HasCredentialPair)
        {
            credentials = default;
            return false;
        }

        credentials = new HyperliquidArchiveAwsCredentialValues(
            settings.AccessKeyId!.Trim(),
            settings.SecretAccessKey!.Trim(),
            settings.SessionToken?.Trim());
        return true;
    }

    /// <summary>
    /// Blank input gives null. Otherwise the UTF-8 bytes are encrypted with no extra entropy in
    /// CurrentUser scope and base64-encoded, so only the same user account can decrypt them.
    /// </summary>
    private static string? Protect(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var bytes = Encoding.UTF8.GetBytes(value);
        var protectedBytes = ProtectedData.Protect(
            bytes,
            null,
            DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    private static string? Unprotect(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Invalid base64, or data encrypted under another user or machine, yields null here, which
        // makes HasCredentialPair false after Load.
        try
        {
            var bytes = Convert.FromBase64String(value);
            var unprotectedBytes = ProtectedData.Unprotect(
                bytes,
                null,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(unprotectedBytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// JSON property names follow these property names as written, because JsonOptions sets no
    /// naming policy.
    /// </summary>
    private sealed class StoredHyperliquidArchiveAwsSettings
    {
        public bool IsEnabled { get; set; }
        public string? AccessKeyId { get; set; }
        public string? ProtectedSecretAccessKey { get; set; }
        public string? ProtectedSessionToken { get; set; }
        public string? Profile { get; set; }
    }
}

/// <summary>
/// SessionToken is null when none was stored or it could not be decrypted.
/// </summary>
public readonly record struct HyperliquidArchiveAwsCredentialValues(
    string AccessKeyId,
    string SecretAccessKey,
    string? SessionToken);
