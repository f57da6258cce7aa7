/*
 * Serves as the base class for custom bar types found by the registry: it fixes the bar type as
 * Custom and supplies name, display text and description that the registry reads for descriptors.
 * Subclasses must implement ProcessBaseBar; the other members have defaults.
 */
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc.Bars.Builders;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using System;
using System.Collections.Generic;

namespace GalteVan.Core.DataCalc.Bars
{
    public abstract class BarTypeBase : IBarBuilder
    {
        /// <summary>
        /// Defaults match the time builder's metadata; the registry copies this object into the
        /// descriptor.
        /// </summary>
        public virtual BarBuilderMetadata Metadata { get; } = new BarBuilderMetadata
        {
            BuiltFrom = DataSeriesType.Minute,
            SourceRequirement = BarSourceRequirement.BaseBars,
            IsTimeBased = true,
            IsIntraday = true,
            SupportsRemoveLastBar = false,
            DefaultDaysToLoad = 5,
            DefaultChartStyle = "Candlestick"
        };

        public BarType BarType => BarType.Custom;

        /// <summary>
        /// Also the key the type is registered under, compared without regard to case.
        /// </summary>
        public virtual string Name => GetType().Name;

        public virtual string DisplayName => Name;

        public virtual string Description => string.Empty;

        public virtual void Reset(BarBuilderContext context)
        {
        }

        public abstract IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle);

        /// <summary>
        /// Turns the tick into a one-price candle and handles it like a base bar.
        /// </summary>
        public virtual IReadOnlyList<BarUpdate> ProcessTick(MarketTick tick)
        {
            return ProcessBaseBar(tick.ToCandle());
        }

        /// <summary>
        /// Nothing is held back by default, so the final flush adds no bars.
        /// </summary>
        public virtual IReadOnlyList<BarUpdate> Flush()
        {
            return Array.Empty<BarUpdate>();
        }
    }
}
