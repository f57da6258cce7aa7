/*
 * Forwards bars unchanged: each base candle becomes one added bar, and each tick becomes its own
 * one-price bar with no grouping by time. It keeps no state, so Reset and Flush do nothing. The
 * registry also hands this builder to tick series that ask for tick bars.
 */
using System;
using System.Collections.Generic;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataCalc.Bars.Builders
{
    public sealed class TimeBarBuilder : IBarBuilder
    {
        public BarBuilderMetadata Metadata { get; } = new BarBuilderMetadata
        {
            BuiltFrom = DataSeriesType.Minute,
            SourceRequirement = BarSourceRequirement.BaseBars,
            IsTimeBased = true,
            IsIntraday = true,
            SupportsRemoveLastBar = false,
            DefaultDaysToLoad = 5,
            DefaultChartStyle = "Candlestick"
        };

        public BarType BarType => BarType.Time;

        public void Reset(BarBuilderContext context) { }

        public IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle)
        {
            // The same candle object is added, not a copy.
            return new[] { BarUpdate.Add(candle) };
        }

        public IReadOnlyList<BarUpdate> ProcessTick(MarketTick tick)
        {
            return new[] { BarUpdate.Add(tick.ToCandle()) };
        }

        public IReadOnlyList<BarUpdate> Flush()
        {
            return Array.Empty<BarUpdate>();
        }
    }
}
