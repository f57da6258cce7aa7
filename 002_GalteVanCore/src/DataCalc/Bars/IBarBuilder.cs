using System.Collections.Generic;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Enums;

namespace GalteVan.Core.DataCalc.Bars
{
    /// <summary>
    /// Turns base bars (history) or ticks (live) into the bars of one bar type, as a list of changes
    /// to apply to the series (BarSeriesBuilder.ApplyUpdates). Reset starts a new series.
    /// </summary>
    public interface IBarBuilder
    {
        BarBuilderMetadata Metadata { get; }

        BarType BarType { get; }

        void Reset(BarBuilderContext context);

        IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle);

        IReadOnlyList<BarUpdate> ProcessTick(MarketTick tick);

        /// <summary>
        /// Publishes what the builder still holds back once the input ends.
        /// </summary>
        IReadOnlyList<BarUpdate> Flush();
    }
}
