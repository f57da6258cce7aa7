using System;
using System.Collections.Generic;

namespace GalteVan.Core.DataProviders.Hyperliquid.Models.MarketData;

/// <summary>
/// One book message, order by order: from a premium L4 socket, or the official aggregated book
/// with one pseudo-order per price level.
/// </summary>
public sealed class HyperliquidL4BookMessage
{
    public string Symbol { get; set; }

    public string Provider { get; set; }

    /// <summary>
    /// UTC.
    /// </summary>
    public DateTime ReceivedAt { get; set; }

    /// <summary>
    /// True when the message holds the whole book rather than changes to it.
    /// </summary>
    public bool IsSnapshot { get; set; }

    public IReadOnlyList<HyperliquidL4Order> Orders { get; set; } = Array.Empty<HyperliquidL4Order>();

    /// <summary>
    /// The message as received; null for messages built from the official book.
    /// </summary>
    public string RawJson { get; set; }
}
