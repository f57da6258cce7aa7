/*
 * Records for a signed package. The manifest names the listing, platform version, risk-profile
 * file, that file's SHA-256 hash and the signing key, while the signature record carries the
 * algorithm, key id, a manifest hash and the signature text.
 */
using System;

namespace GalteVan.Core.Marketplace.Contracts;

/// <summary>
/// Manifest model for a Marketplace agent risk-profile package.
/// </summary>
public sealed record MarketplaceAgentPackageManifest
{
    public int PackageFormatVersion { get; init; } = 1;

    public string PackageType { get; init; } = "marketplace-agent-risk";

    /// <summary>
    /// Members marked required must be set in every object initializer or the compiler rejects it;
    /// the others fall back to their defaults.
    /// </summary>
    public required Guid ListingPublicId { get; init; }

    public required string ListingVersion { get; init; }

    public required string MinimumPlatformVersion { get; init; }

    public string RiskProfileFile { get; init; } = "risk-profile.json";

    public required string RiskProfileSha256 { get; init; }

    public required string SigningKeyId { get; init; }

    public required DateTimeOffset SignedAtUtc { get; init; }
}

public sealed record MarketplaceAgentPackageSignature
{
    public string Algorithm { get; init; } = "ES256";

    public required string KeyId { get; init; }

    public required string ManifestSha256 { get; init; }

    public required string Signature { get; init; }
}
