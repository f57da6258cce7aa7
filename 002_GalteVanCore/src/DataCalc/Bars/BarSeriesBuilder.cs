/*
 * Runs a whole sequence of source bars through the builder chosen for a data series and collects
 * the result in an observable collection. Builders return BarUpdate instructions rather than
 * touching the collection, and ApplyUpdate carries them out one at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataCalc.Bars
{
    public static class BarSeriesBuilder
    {
        /// <summary>
        /// Steps run in order: create a context and builder, reset the builder, feed each non-null
        /// bar, then apply Flush so a bar still held by the builder is added last. A null source
        /// gives an empty collection; an unregistered custom type throws from Create.
        /// </summary>
        public static ObservableCollection<ICandle> BuildObservable(
            DataSeriesParams dataSeriesParams,
            IEnumerable<ICandle> sourceBars)
        {
            var target = new ObservableCollection<ICandle>();

            if (sourceBars == null)
                return target;

            var context = new BarBuilderContext(dataSeriesParams);
            var builder = BarBuilderRegistry.Create(dataSeriesParams);

            builder.Reset(context);

            foreach (var bar in sourceBars)
            {
                if (bar == null)
                    continue;

                var updates = builder.ProcessBaseBar(bar);
                ApplyUpdates(target, updates);
            }

            ApplyUpdates(target, builder.Flush());
            return target;
        }

        public static void ApplyUpdates(
            ObservableCollection<ICandle> target,
            IEnumerable<BarUpdate> updates)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));

            if (updates == null)
                return;

            foreach (var update in updates)
                ApplyUpdate(target, update);
        }

        /// <summary>
        /// Null updates, or Add, UpdateLast and ReplaceLast with no candle, change nothing; other
        /// update types are ignored.
        /// </summary>
        public static void ApplyUpdate(
            ObservableCollection<ICandle> target,
            BarUpdate update)
        {
            if (target == null)
                throw new ArgumentNullException(nameof(target));

            if (update == null)
                return;

            switch (update.Type)
            {
                case BarUpdateType.Add:
                    if (update.Candle != null)
                        target.Add(update.Candle);
                    break;

                // Both kinds overwrite the last bar, and on an empty collection the candle is
                // added instead of failing.
                case BarUpdateType.UpdateLast:
                case BarUpdateType.ReplaceLast:
                    if (update.Candle == null)
                        break;

                    if (target.Count == 0)
                    {
                        target.Add(update.Candle);
                        break;
                    }

                    target[target.Count - 1] = update.Candle;
                    break;

                // Removing from an empty collection does nothing.
                case BarUpdateType.RemoveLast:
                    if (target.Count > 0)
                        target.RemoveAt(target.Count - 1);
                    break;
            }
        }
    }
}
