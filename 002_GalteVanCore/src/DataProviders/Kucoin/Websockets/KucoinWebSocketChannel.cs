namespace GalteVan.Core.DataProviders.Kucoin.Websockets;

/// <summary>
/// Private is the only channel documented as authenticated. Members have no explicit numbers, so
/// reordering them changes their values.
/// </summary>
public enum KucoinWebSocketChannel
{
    /// <summary>
    /// Real-time ticks.
    /// </summary>
    Trades,
    /// <summary>
    /// Real-time K-line.
    /// </summary>
    Klines,
    /// <summary>
    /// Real-time best bid and ask.
    /// </summary>
    Ticker,
    /// <summary>
    /// Real-time market ticker snapshot.
    /// </summary>
    Instrument,
    /// <summary>
    /// Market Depth (full-level order book)
    /// </summary>
    Depth,
    /// <summary>
    /// Private channels (authenticated): balances, fills
    /// </summary>
    Private,
}
