/*
 * An immutable instruction from a builder telling BarSeriesBuilder how to change the bar
 * collection: add a bar, update or replace the last one, or remove the last one. The factory
 * methods throw ArgumentNullException for a null candle; only RemoveLast carries no candle.
 */
using System;
using GalteVan.Chart.Interfaces;

namespace GalteVan.Core.DataCalc.Bars
{
    public sealed class BarUpdate
    {
        /// <summary>
        /// Private, so updates can only be made through the factory methods below and their rules.
        /// </summary>
        private BarUpdate(BarUpdateType type, ICandle? candle)
        {
            Type = type;
            Candle = candle;
        }

        public BarUpdateType Type { get; }

        public ICandle? Candle { get; }

        public static BarUpdate Add(ICandle candle)
        {
            if (candle == null)
                throw new ArgumentNullException(nameof(candle));

            return new BarUpdate(BarUpdateType.Add, candle);
        }

        public static BarUpdate UpdateLast(ICandle candle)
        {
            if (candle == null)
                throw new ArgumentNullException(nameof(candle));

            return new BarUpdate(BarUpdateType.UpdateLast, candle);
        }

        public static BarUpdate ReplaceLast(ICandle candle)
        {
            if (candle == null)
                throw new ArgumentNullException(nameof(candle));

            return new BarUpdate(BarUpdateType.ReplaceLast, candle);
        }

        public static BarUpdate RemoveLast()
        {
            return new BarUpdate(BarUpdateType.RemoveLast, null);
        }
    }
}
