using System;

namespace GalteVan.Core.TradeCopier;

/// <summary>
/// A status snapshot of one copier account: connection and copy health as the copier last saw
/// them, and the account's balance, PnL, positions and working orders formatted for display.
/// </summary>
public class TradeCopierFollowerState
{
    public string AccountName { get; set; }

    public bool IsConnected { get; set; }

    public bool IsActive { get; set; }

    public bool IsPaused { get; set; }

    /// <summary>
    /// An order with an unknown outcome holds the follower until reconciliation resolves it.
    /// </summary>
    public bool RequiresReconciliation { get; set; }

    public bool IsSynced { get; set; }

    public int PositionMismatches { get; set; }

    public bool HasOppositePosition { get; set; }

    public string LastError { get; set; }

    public DateTime LastCheckedAt { get; set; }

    public DateTime? LastHealthyAt { get; set; }

    public double AccountBalance { get; set; }

    public double Equity { get; set; }

    public double RealizedPnL { get; set; }

    public double UnrealizedPnL { get; set; }

    public double TotalPnL { get; set; }

    public int WorkingOrderCount { get; set; }

    public int LongPositionCount { get; set; }

    public int ShortPositionCount { get; set; }

    public int NetPositionCount { get; set; }

    public string PositionDisplay { get; set; }

    public string PositionInstrumentDisplay { get; set; }

    public string PositionQuantityDisplay { get; set; }

    public string FillPriceDisplay { get; set; }

    public string TradeCostDisplay { get; set; }

    public string LeverageDisplay { get; set; }
}
