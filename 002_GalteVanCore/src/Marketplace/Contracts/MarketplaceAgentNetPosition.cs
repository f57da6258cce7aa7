namespace GalteVan.Core.Marketplace.Contracts;

/// <summary>
/// A net open position per instrument (signed quantity).
/// </summary>
public sealed record MarketplaceAgentNetPosition
{
    /// <summary>Stable instrument identifier.</summary>
    public required string Instrument { get; init; }

    /// <summary>Signed open quantity (positive long, negative short).</summary>
    public required decimal SignedQuantity { get; init; }
}
