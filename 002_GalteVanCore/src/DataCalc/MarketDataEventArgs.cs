/*
 * Immutable market-data payload, set once through init accessors: the instrument, an optional
 * candle and tick, and the time, price, volumes, trade count and first-tick-of-bar flag.
 */
using GalteVan.Chart.Interfaces;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataCalc;

public sealed class MarketDataEventArgs : EventArgs
{
    /// <summary>
    /// The null! initializer only silences the nullable warning; a creator that omits Instrument
    /// leaves it null.
    /// </summary>
    public Instrument Instrument { get; init; } = null!;

    public ICandle? Candle { get; init; }

    public ICandle? Tick { get; init; }

    public DateTime Time { get; init; }

    public double Price { get; init; }

    public double Volume { get; init; }

    public double BidVolume { get; init; }

    public double AskVolume { get; init; }

    public int? TradeCount { get; init; }

    public bool IsFirstTickOfBar { get; init; }
}
