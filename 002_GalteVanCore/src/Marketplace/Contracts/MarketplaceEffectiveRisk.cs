namespace GalteVan.Core.Marketplace.Contracts;

/// <summary>
/// Immutable set of the effective risk limits for a marketplace agent.
/// </summary>
public sealed record MarketplaceEffectiveRisk(
    decimal QuantityMultiplier,
    decimal MaximumOrderQuantity,
    decimal MaximumAbsolutePosition,
    decimal MaximumDailyLoss,
    int MaximumSignalAgeSeconds,
    int PublisherEntryBlockSeconds,
    int PublisherFlattenSeconds);
