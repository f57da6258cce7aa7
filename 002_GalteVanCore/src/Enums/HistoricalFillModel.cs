using System.ComponentModel;

namespace GalteVan.Core.Enums;

/// <summary>
/// Selects how closed OHLC candles are expanded into virtual ticks during
/// historical backtests. Tick-resolution market depth replay does not use this
/// model, because actual transactions already provide the price path.
/// </summary>
public enum HistoricalFillModel
{
    /// <summary>
    /// Preserves the legacy synthetic path: Open -> Low -> High -> Close.
    /// This can favour long stops when a bar contains both stop levels.
    /// </summary>
    [Description("OHLC stop first")]
    OhlcStopFirst = 0,

    /// <summary>
    /// Evaluates the ambiguous bar in both plausible directions instead of
    /// relying exclusively on OHLC ordering. If every evaluated outcome agrees,
    /// that result is deterministic. If they disagree, the engine selects the
    /// more adverse outcome for the open position and records the alternate
    /// paths as an ambiguity diagnostic.
    /// </summary>
    [Description("OHLC virtual path")]
    OhlcVirtualPath = 1
}
