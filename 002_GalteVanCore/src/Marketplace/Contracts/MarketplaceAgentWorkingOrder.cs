namespace GalteVan.Core.Marketplace.Contracts;

/// <summary>
/// A current working order distinct from a fill.
/// </summary>
public sealed record MarketplaceAgentWorkingOrder
{
    /// <summary>Stable sanitized source order identifier.</summary>
    public required string SourceOrderId { get; init; }

    /// <summary>Stable instrument identifier.</summary>
    public required string Instrument { get; init; }

    /// <summary>Buy or sell.</summary>
    public required MarketplaceAgentOrderSide Side { get; init; }

    /// <summary>Order type.</summary>
    public required MarketplaceAgentOrderType OrderType { get; init; }

    /// <summary>Requested quantity.</summary>
    public required decimal Quantity { get; init; }

    /// <summary>Cumulative filled quantity.</summary>
    public required decimal FilledQuantity { get; init; }

    /// <summary>Limit price when present.</summary>
    public decimal? LimitPrice { get; init; }

    /// <summary>Stop price when present.</summary>
    public decimal? StopPrice { get; init; }

    /// <summary>Optional time-in-force label.</summary>
    public string? TimeInForce { get; init; }

    /// <summary>Optional one-cancels-other group id.</summary>
    public string? OcoGroup { get; init; }
}
