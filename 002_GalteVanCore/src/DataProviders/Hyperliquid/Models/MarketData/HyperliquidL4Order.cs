using System;

namespace GalteVan.Core.DataProviders.Hyperliquid.Models.MarketData;

/// <summary>
/// One resting order of an L4 book, or one aggregated level when OrderCount says how many orders
/// rest at its price.
/// </summary>
public sealed class HyperliquidL4Order
{
    public string Symbol { get; set; }

    /// <summary>
    /// "bid" or "ask", or the exchange's own "B" (bid) and "A" (ask).
    /// </summary>
    public string Side { get; set; }

    public bool IsBid =>
        string.Equals(Side, "bid", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Side, "B", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Side, "buy", StringComparison.OrdinalIgnoreCase);

    public string OrderId { get; set; }

    public string UserAddress { get; set; }

    public decimal Price { get; set; }

    public decimal Size { get; set; }

    public int OrderCount { get; set; }

    /// <summary>
    /// UTC.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
