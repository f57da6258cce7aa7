using System;
using GalteVan.Chart.Interfaces;

namespace GalteVan.Chart.Classes;

public class Candle : IProvenancedCandle
{
    public DateTime t { get; set; }
    public DateTime ct { get; set; }
    public double O { get; set; }
    public double H { get; set; }
    public double L { get; set; }
    public double C { get; set; }
    public double V { get; set; }
    public double BidVolume { get; set; }
    public double AskVolume { get; set; }
    public int? TradeCount { get; set; }
    public bool IsAggVolume { get; set; }
    public bool IsFirstTickOfBar { get; set; }
    public bool IsClosed { get; set; }
    public CandleOrigin Origin { get; set; }
    public CandleQualityFlags QualityFlags { get; set; }

    /// <summary>
    /// Of a loaded bar made of finer bars (a 7-minute bar of 1-minute klines), the last of them.
    /// </summary>
    public ICandle LastPart { get; set; }
}
