using System;

namespace GalteVan.SDK;

/// <summary>
/// Runtime view handed to a strategy through StrategyBase.Ctx. The price series Open, High, Low,
/// Close, Volume and Time share one bar index, the same index passed to OnBar, so reading
/// Close[index] and Time[index] refers to the same candle.
/// </summary>
public interface IContext
{
    // === Orders ===
    /// <summary>
    /// Provides methods to place and manage orders such as market, limit, and stop orders.
    /// </summary>
    IOrders Orders { get; }

    // === Positions ===
    /// <summary>
    /// Provides access to the current open position information, including quantity, average price, and PnL.
    /// </summary>
    IPosition Position { get; }

    // === Risk ===
    /// <summary>
    /// Provides access to risk management features such as account balance, margin, and position size limits.
    /// </summary>
    IRisk Risk { get; }

    // === Logging ===
    /// <summary>
    /// Provides methods to log messages and errors during strategy execution.
    /// </summary>
    ILog Log { get; }

    // === Indicators ===
    /// <summary>
    /// Provides access to built-in technical indicators such as EMA, SMA, RSI, MACD, etc.
    /// </summary>
    IIndicators Indicators { get; }

    // === Plotting ===
    /// <summary>
    /// Provides methods to visualize data and indicators by plotting lines, series, and markers.
    /// </summary>
    IPlotter Plotter { get; }

    // === Market Data ===
    /// <summary>
    /// Series of opening prices for each bar/candle.
    /// </summary>
    ISeries<float> Open { get; }

    /// <summary>
    /// Series of highest prices for each bar/candle.
    /// </summary>
    ISeries<float> High { get; }

    /// <summary>
    /// Series of lowest prices for each bar/candle.
    /// </summary>
    ISeries<float> Low { get; }

    /// <summary>
    /// Series of closing prices for each bar/candle.
    /// </summary>
    ISeries<float> Close { get; }

    /// <summary>
    /// Series of traded volumes for each bar/candle.
    /// </summary>
    ISeries<float> Volume { get; }

    /// <summary>
    /// Series of timestamps corresponding to each bar/candle.
    /// </summary>
    ISeries<DateTime> Time { get; }

}
