using System;
using System.Collections.Generic;
using GalteVan.Core.Enums;
using GalteVan.Model.Model;

namespace GalteVan.Core.Market;

/// <summary>
/// An open position in one instrument, as the provider reports it or as the account builds it from
/// fills. Quantity is unsigned; MarketPosition gives the side.
/// </summary>
public class Position
{
    public int PositionNumber { get; set; }

    public Instrument Instrument { get; set; }

    public MarketPosition MarketPosition { get; set; } = MarketPosition.Flat;

    public double Quantity { get; set; }

    public double AverageEntryPrice { get; set; }

    /// <summary>
    /// The last price the position was valued at.
    /// </summary>
    public double Price { get; set; }

    public DateTime EntryDate { get; set; }

    /// <summary>
    /// Null while the provider has not reported open P&L for the position.
    /// </summary>
    public double? Unrealized { get; set; }

    public int Leverage { get; set; } = 1;

    public string MarginMode { get; set; }

    public double InitialMargin { get; set; }

    public double MaintenanceMargin { get; set; }

    public double ExchangeMarginRequirement { get; set; }

    public double LiquidationPrice { get; set; }

    public bool IsRealTime { get; set; }

    public string SettlementCurrency { get; set; }

    public string ProviderScopeKey { get; set; }

    public string ProviderPositionKey { get; set; }

    public string ProviderPositionSide { get; set; }

    public string StrategyOwnerId { get; set; }

    public string EnabledStrategyGui { get; set; }

    public List<Trade> Trades { get; set; } = new List<Trade>();

    /// <summary>
    /// Quantity times price times the instrument multiplier (1 when unknown), valued at Price, or
    /// at the entry price before any price arrived.
    /// </summary>
    public double NotionalValue
    {
        get
        {
            double price = Price > 0 ? Price : AverageEntryPrice;
            double multiplier = Instrument?.Multiplier is > 0 ? Instrument.Multiplier.Value : 1d;
            return Math.Abs(Quantity) * price * multiplier;
        }
    }

    /// <summary>
    /// The margin the exchange reported for the position, or else its initial margin; 0 when the
    /// provider reported neither.
    /// </summary>
    public double MarginRequirement => ExchangeMarginRequirement > 0 ? ExchangeMarginRequirement : InitialMargin;
}
