/*
 * Forwards each incoming bar or tick to the chart as its own finished candle, with no aggregation
 * and no state between calls.
 */
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc.Bars;
using GalteVan.Core.Enums;
using System.Collections.Generic;

namespace GalteVan.Custom.BarTypes;

public abstract class PassThroughCustomBarType : CustomBarType
{
    private readonly BarBuilderMetadata _metadata;

    /// <summary>
    /// A Tick source switches the input to market ticks and marks the series as not time-based.
    /// Every other source takes base bars.
    /// </summary>
    protected PassThroughCustomBarType(DataSeriesType builtFrom, bool isIntraday, int defaultDaysToLoad = 5)
    {
        _metadata = new BarBuilderMetadata
        {
            BuiltFrom = builtFrom,
            SourceRequirement = builtFrom == DataSeriesType.Tick ? BarSourceRequirement.MarketTick : BarSourceRequirement.BaseBar,
            IsTimeBased = builtFrom != DataSeriesType.Tick,
            IsIntraday = isIntraday,
            SupportsRemoveLastBar = false,
            DefaultDaysToLoad = defaultDaysToLoad,
            DefaultChartStyle = "Candlestick"
        };
    }

    public override BarBuilderMetadata Metadata => _metadata;

    public override IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle)
    {
        return candle is null
            ? []
            : [BarUpdate.Add(CustomBarTypeCandles.Clone(candle))];
    }

    public override IReadOnlyList<BarUpdate> ProcessTick(MarketTick tick)
    {
        return tick is null
            ? []
            : [BarUpdate.Add(tick.ToCandle())];
    }
}
