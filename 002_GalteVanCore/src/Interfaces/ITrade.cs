using System;
using GalteVan.Core.Enums;

namespace GalteVan.Core.Interfaces;

/// <summary>
/// One trade of a strategy: a lot of a position from its entry to its exit. Profit is net of the
/// commission; CumProfit is the running total of the strategy's trades up to this one.
/// </summary>
public interface ITrade
{
    int Id { get; }
    MarketPosition MarketPosition { get; }
    double EntryPrice { get; }
    double ExitPrice { get; }
    double ExitQuantity { get; }
    DateTime EntryTime { get; }
    DateTime ExitTime { get; }
    /// <summary>
    /// Bars count from 1, the first bar of the series; 0 means unknown.
    /// </summary>
    int EntryBar { get; }
    int ExitBar { get; }
    double Profit { get; }
    double CumProfit { get; }
    double Commission { get; }
    /// <summary>
    /// The account's equity after the trade.
    /// </summary>
    double AccountEquity { get; }
    bool IsClosed { get; }
    string HistoricalFillModel { get; }
    /// <summary>
    /// The bar of the exit allowed another outcome depending on the order of prices inside it.
    /// </summary>
    bool IntrabarAmbiguous { get; }
    /// <summary>
    /// The backtest closed the trade because the margin behind it ran out.
    /// </summary>
    bool Liquidated { get; }
}
