using System;
using GalteVan.Core.Enums;
using GalteVan.Core.Helpers;
using GalteVan.Model.Model;

namespace GalteVan.Core.Interfaces;

/// <summary>
/// What one data series is: the instrument, the bar period (type and value), the bar type with its
/// settings, and the period of history to load.
/// </summary>
public class DataSeriesParams
{
    public Instrument Instrument { get; set; }

    public DataSeriesType DataSeriesType { get; set; } = DataSeriesType.Minute;

    public int DataSeriesValue { get; set; } = 1;

    public DateTime PeriodStart { get; set; }

    public DateTime PeriodEnd { get; set; }

    public BarType BarType { get; set; } = BarType.Time;

    /// <summary>
    /// The registered name of the custom bar type when BarType is Custom.
    /// </summary>
    public string CustomBarTypeName { get; set; }

    public int RenkoTrendTicks { get; set; }

    public int RenkoReversalTicks { get; set; }

    public int RenkoOpenOffsetTicks { get; set; }

    public ContinuousFuturesMergeMode ContinuousFuturesMergeMode { get; set; }

    /// <summary>
    /// How a backtest fills orders inside the series' historical bars.
    /// </summary>
    public HistoricalFillModel HistoricalFillModel { get; set; }

    /// <summary>
    /// The period in short form, value then unit: "5m", "1h", "1mo", "100t".
    /// </summary>
    public string DataSeries => $"{DataSeriesValue}{DataSeriesType.ToAbbr()}";

    /// <summary>
    /// The instrument symbol and the period, for example "ESZ5 5m".
    /// </summary>
    public string DataSeriesName => $"{Instrument?.Symbol} {DataSeries}".Trim();
}
