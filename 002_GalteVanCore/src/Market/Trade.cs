/*
 * Settable properties for one trade lot, with no logic. Exit fields keep their type defaults (0
 * and DateTime.MinValue) until code sets them, and IsClosed is not derived from them but set
 * separately.
 */
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.Market;

/// <summary>
/// One lot of a position: its entry and, once closed, its exit.
/// </summary>
public class Trade : ITrade
{
    public int Id { get; set; }

    public MarketPosition MarketPosition { get; set; }

    public double EntryPrice { get; set; }

    public double EntryQuantity { get; set; }

    public double ExitPrice { get; set; }

    public double ExitQuantity { get; set; }

    public DateTime EntryTime { get; set; }

    public DateTime ExitTime { get; set; }

    public int EntryBar { get; set; }

    public int ExitBar { get; set; }

    public double Profit { get; set; }

    public double CumProfit { get; set; }

    public double Commission { get; set; }

    /// <summary>
    /// AccountEquity, Profit and CumProfit are stored values; nothing here computes them from
    /// prices or quantities.
    /// </summary>
    public double AccountEquity { get; set; }

    public bool IsClosed { get; set; }

    public string HistoricalFillModel { get; set; }

    public bool IntrabarAmbiguous { get; set; }

    public bool Liquidated { get; set; }
}
