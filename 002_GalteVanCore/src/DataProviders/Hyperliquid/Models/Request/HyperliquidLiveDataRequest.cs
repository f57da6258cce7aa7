using System;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using HyperLiquid.Net.Enums;

namespace GalteVan.Core.DataProviders.Hyperliquid.Models.Request;

/// <summary>
/// Live candles of one market for a chart's series, streamed at the exchange interval the series
/// maps to.
/// </summary>
public sealed class HyperliquidLiveDataRequest : IRequest
{
    public string Symbol { get; set; }

    public KlineInterval Interval { get; set; }

    public DataSeriesType DataSeriesType { get; set; }

    public int DataSeriesValue { get; set; }

    /// <summary>
    /// True when the exchange has no candle stream of the series' length (seconds, ticks, or a
    /// length such as 7 minutes that is no exchange interval): its bars are then built from the
    /// trade stream alone. For example 4 hours streams "4h" candles, 7 minutes does not.
    /// </summary>
    public bool RequiresTradeAggregation
    {
        get
        {
            var value = Math.Max(1, DataSeriesValue);
            TimeSpan? requested = DataSeriesType switch
            {
                DataSeriesType.Minute => TimeSpan.FromMinutes(value),
                DataSeriesType.Hour => TimeSpan.FromHours(value),
                DataSeriesType.Day => TimeSpan.FromDays(value),
                DataSeriesType.Week => TimeSpan.FromDays(7 * value),
                _ => null
            };

            if (DataSeriesType == DataSeriesType.Month)
            {
                return value != 1 || Interval != KlineInterval.OneMonth;
            }

            return requested == null || requested.Value != Interval switch
            {
                KlineInterval.OneMinute => TimeSpan.FromMinutes(1),
                KlineInterval.ThreeMinutes => TimeSpan.FromMinutes(3),
                KlineInterval.FiveMinutes => TimeSpan.FromMinutes(5),
                KlineInterval.FifteenMinutes => TimeSpan.FromMinutes(15),
                KlineInterval.ThirtyMinutes => TimeSpan.FromMinutes(30),
                KlineInterval.OneHour => TimeSpan.FromHours(1),
                KlineInterval.TwoHours => TimeSpan.FromHours(2),
                KlineInterval.FourHours => TimeSpan.FromHours(4),
                KlineInterval.EightHours => TimeSpan.FromHours(8),
                KlineInterval.TwelveHours => TimeSpan.FromHours(12),
                KlineInterval.OneDay => TimeSpan.FromDays(1),
                KlineInterval.OneWeek => TimeSpan.FromDays(7),
                _ => TimeSpan.Zero
            };
        }
    }
}
