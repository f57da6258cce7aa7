using GalteVan.Core.Marketplace.Contracts;

namespace GalteVan.Core.Marketplace.Packages;

/// <summary>
/// Result of installing a portable agent package.
/// </summary>
public sealed record MarketplaceInstalledAgentPackage(
    string PackagePath,
    MarketplaceAgentPackageManifest Manifest,
    MarketplacePortableRiskProfile RiskProfile);
