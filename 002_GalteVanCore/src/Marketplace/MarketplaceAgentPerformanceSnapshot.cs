/*
 * Positional record with value equality, holding daily realized PnL, optional unrealized PnL,
 * position text and two flags.
 */
namespace GalteVan.Core.Marketplace;

/// <summary>
/// Callers that omit the flags get no open position and a reliable snapshot.
/// </summary>
public sealed record MarketplaceAgentPerformanceSnapshot(
    decimal DailyRealizedPnl,
    decimal? UnrealizedPnl,
    string PositionText,
    bool HasOpenPosition = false,
    bool IsReliable = true);
