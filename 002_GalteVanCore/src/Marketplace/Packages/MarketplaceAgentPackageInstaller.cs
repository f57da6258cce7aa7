using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using GalteVan.Core.Marketplace.Contracts;

namespace GalteVan.Core.Marketplace.Packages;

/// <summary>
/// Opens a downloaded agent package (a zip holding manifest.json, signature.json and the risk
/// profile the manifest names) and accepts it only when the marketplace's ES256 signature over the
/// manifest verifies with a published signing key, the manifest is for the agent's listing
/// version, and the risk profile matches the manifest's SHA-256 and is a valid V1 profile.
/// </summary>
public static class MarketplaceAgentPackageInstaller
{
    private const long MaximumEntryBytes = 256L * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static MarketplaceInstalledAgentPackage Install(
        string packagePath,
        MarketplaceAgentLibraryItem agent,
        IReadOnlyList<MarketplaceSigningKeyDescriptor> signingKeys)
    {
        ArgumentNullException.ThrowIfNull(agent);
        ArgumentNullException.ThrowIfNull(signingKeys);
        using var zip = ZipFile.OpenRead(packagePath);
        var manifestBytes = ReadEntry(zip, "manifest.json");
        var signature = Deserialize<MarketplaceAgentPackageSignature>(ReadEntry(zip, "signature.json"));
        var manifest = Deserialize<MarketplaceAgentPackageManifest>(manifestBytes);

        if (!string.Equals(signature.Algorithm, "ES256", StringComparison.Ordinal) ||
            !string.Equals(signature.KeyId, manifest.SigningKeyId, StringComparison.Ordinal))
            throw new CryptographicException("The marketplace package is not signed with a supported key.");
        var key = signingKeys.FirstOrDefault(item => string.Equals(item.KeyId, signature.KeyId, StringComparison.Ordinal))
            ?? throw new CryptographicException($"The marketplace signing key {signature.KeyId} is not published.");
        if (!HexEquals(signature.ManifestSha256, SHA256.HashData(manifestBytes)))
            throw new CryptographicException("The marketplace package manifest hash is invalid.");
        using (var verifier = ECDsa.Create())
        {
            verifier.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKeySpki), out _);
            if (!verifier.VerifyData(manifestBytes, DecodeSignature(signature.Signature), HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                throw new CryptographicException("The marketplace package signature is invalid.");
        }

        if (manifest.PackageFormatVersion != 1 ||
            !string.Equals(manifest.PackageType, "marketplace-agent-risk", StringComparison.Ordinal))
            throw new InvalidDataException("The marketplace package format is not supported.");
        if (manifest.ListingPublicId != agent.ListingPublicId ||
            !string.Equals(manifest.ListingVersion, agent.ListingVersion, StringComparison.Ordinal))
            throw new InvalidDataException("The marketplace package is for another listing version.");

        var riskProfileBytes = ReadEntry(zip, manifest.RiskProfileFile);
        if (!HexEquals(manifest.RiskProfileSha256, SHA256.HashData(riskProfileBytes)))
            throw new CryptographicException("The marketplace risk profile hash is invalid.");
        var riskProfile = Deserialize<MarketplacePortableRiskProfile>(riskProfileBytes);
        riskProfile.Validate();
        return new MarketplaceInstalledAgentPackage(packagePath, manifest, riskProfile);
    }

    private static byte[] ReadEntry(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name) ?? throw new InvalidDataException($"The marketplace package has no {name}.");
        if (entry.Length > MaximumEntryBytes)
            throw new InvalidDataException($"The marketplace package entry {name} exceeds the supported size.");
        using var input = entry.Open();
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }

    private static T Deserialize<T>(byte[] json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, JsonOptions)
                ?? throw new InvalidDataException("The marketplace package holds an empty document.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The marketplace package holds invalid JSON.", exception);
        }
    }

    private static byte[] DecodeSignature(string value)
    {
        try { return System.Buffers.Text.Base64Url.DecodeFromChars(value); }
        catch (FormatException) { return []; }
    }

    /// <summary>Fixed-time compare; text that is not hex counts as a mismatch.</summary>
    private static bool HexEquals(string expectedHex, byte[] actual)
    {
        try { return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expectedHex ?? string.Empty), actual); }
        catch (FormatException) { return false; }
    }
}
