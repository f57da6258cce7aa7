using System;

namespace GalteVan.Chart.Interfaces;

/// <summary>
/// One bar or tick: open time t, close time ct, prices O/H/L/C and volume V.
/// </summary>
public interface ICandle
{
    DateTime t { get; set; }
    DateTime ct { get; set; }
    double O { get; set; }
    double H { get; set; }
    double L { get; set; }
    double C { get; set; }
    double V { get; set; }
    double BidVolume { get; set; }
    double AskVolume { get; set; }
    int? TradeCount { get; set; }
    bool IsAggVolume { get; set; }
    bool IsFirstTickOfBar { get; set; }
    bool IsClosed { get; set; }
}
