using GalteVan.Chart.Interfaces;

namespace GalteVan.Chart.Classes;

/// <summary>
/// Turns plain candles into Heiken Ashi candles one at a time: close is the average of the four
/// prices, open is the midpoint of the previous Heiken Ashi body (the first open is the midpoint of
/// the first candle's open and close), and high and low also cover that open and close.
/// </summary>
public class HeikenAshiProcessor
{
    private double? _previousOpen;
    private double? _previousClose;

    public void Reset()
    {
        _previousOpen = null;
        _previousClose = null;
    }

    public ICandle ProcessCandle(ICandle candle)
    {
        double close = (candle.O + candle.H + candle.L + candle.C) / 4.0;
        double open = _previousOpen.HasValue
            ? (_previousOpen.Value + _previousClose!.Value) / 2.0
            : (candle.O + candle.C) / 2.0;

        _previousOpen = open;
        _previousClose = close;

        return new Candle
        {
            t = candle.t,
            ct = candle.ct,
            O = open,
            H = Math.Max(candle.H, Math.Max(open, close)),
            L = Math.Min(candle.L, Math.Min(open, close)),
            C = close,
            V = candle.V,
            BidVolume = candle.BidVolume,
            AskVolume = candle.AskVolume,
            TradeCount = candle.TradeCount,
            IsAggVolume = candle.IsAggVolume,
            IsClosed = candle.IsClosed
        };
    }
}
