/*
 * Turns each incoming base bar into one Heiken Ashi bar through a HeikenAshiProcessor and emits it
 * as a new bar. Any state the processor keeps lasts across calls until Reset swaps in a fresh
 * processor, so a rebuild must start with Reset. Ticks are handled as one-price candles.
 */
using System;
using System.Collections.Generic;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataCalc.Bars.Builders
{
    public sealed class HeikenAshiBarBuilder : IBarBuilder
    {
        private HeikenAshiProcessor _processor = new HeikenAshiProcessor();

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

        public BarType BarType => BarType.HeikenAshi;

        public void Reset(BarBuilderContext context)
        {
            // Replacing the processor drops everything from the previous build before the new one
            // starts.
            _processor = new HeikenAshiProcessor();
            _processor.Reset();
        }

        public IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle)
        {
            var bar = _processor.ProcessCandle(candle);
            // Always an Add, never an update of the last bar, so each input gives exactly one
            // output bar.
            return new[] { BarUpdate.Add(bar) };
        }

        public IReadOnlyList<BarUpdate> ProcessTick(MarketTick tick)
        {
            return ProcessBaseBar(tick.ToCandle());
        }

        /// <summary>
        /// Each bar is emitted as soon as it is built, leaving nothing to flush.
        /// </summary>
        public IReadOnlyList<BarUpdate> Flush()
        {
            return Array.Empty<BarUpdate>();
        }
    }
}
