/*
 * Gives scripts indexed access to the main candle series and any extra data series, and lets them
 * reuse indicator instances. ScriptApiV2 checks an index against the current calculation context
 * and keeps one ScriptBarsV2 per index. Each ScriptBarsV2 exposes price and time series that look
 * up candles through ScriptSeriesIndexV2 on every read, so values follow the context's current
 * position rather than a snapshot. ScriptSeriesIndexV2 turns a series index into a candle list and
 * a "bars ago" offset into an absolute candle index. Out-of-range reads yield 0 or a default
 * DateTime instead of throwing.
 */
using System;
using System.Collections.Generic;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Enums;

namespace GalteVan.Core.DataCalc
{
    /// <summary>
    /// Minimal multi-series wrapper with indexed series access.
    /// Index 0 always maps to the main data series and extra indexes map to ExtraDataSeries.
    /// </summary>
    public sealed class ScriptApiV2
    {
        private readonly ScriptBase _owner;
        /// <summary>
        /// Keyed by series index. Entries are only ever added, so each wrapper lives as long as
        /// this object.
        /// </summary>
        private readonly Dictionary<int, ScriptBarsV2> _series = new Dictionary<int, ScriptBarsV2>();

        internal ScriptApiV2(ScriptBase owner)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        }

        public ScriptBarsV2 Series(int seriesIndex)
        {
            // The context may be null, in which case only index 0 passes the range check. The
            // ScriptBarsV2 constructor then throws ArgumentNullException for it.
            var context = _owner.GetScriptDataCalcContext();
            // The main series counts as one. For example, two extra series give seriesCount 3, so
            // the valid indexes are 0, 1 and 2.
            var seriesCount = 1 + (context?.ExtraDataSeries?.Count ?? 0);
            if (seriesIndex < 0 || seriesIndex >= seriesCount)
            {
                throw new ArgumentOutOfRangeException(nameof(seriesIndex), $"Series index {seriesIndex} is unavailable. Loaded series: {seriesCount}.");
            }

            // A wrapper is built once per index and keeps the context that was current at that
            // moment. Later calls return the same object.
            if (!_series.TryGetValue(seriesIndex, out var series))
            {
                series = new ScriptBarsV2(context, seriesIndex);
                _series[seriesIndex] = series;
            }

            return series;
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public TIndicator GetOrCreateIndicator<TIndicator>(
            ISeries<double>? input,
            Func<TIndicator, bool> matches,
            Action<TIndicator> configure,
            ScriptOptions? options = null) where TIndicator : IndicatorBase
        {
            // Returns the first cached indicator of this type whose input and predicate both
            // match. Otherwise it creates, parents and configures a new one.
            var context = _owner.GetScriptDataCalcContext()
                ?? throw new InvalidOperationException("The script is not attached to a calculation context.");
            // A null input falls back to the owner's own Input series.
            input ??= _owner.Input;

            foreach (var existing in context.GetIndicatorCache<TIndicator>())
            {
                // configure never runs on a reused indicator, so matches must check every setting
                // that configure would apply.
                if (existing.EqualsInput(input) && matches(existing))
                {
                    return existing;
                }
            }

            var indicator = context.CreateIndicator<TIndicator>(input, false, options);
            indicator.SetParent(_owner);
            configure(indicator);
            // configure runs before ChangeState, so the state change sees the configured values.
            indicator.ChangeState();
            return indicator;
        }
    }

    public sealed class ScriptBarsV2
    {
        private readonly DataCalcContext _context;
        private readonly int _seriesIndex;

        internal ScriptBarsV2(DataCalcContext context, int seriesIndex)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _seriesIndex = seriesIndex;
            Open = new ScriptPriceSeriesV2(context, seriesIndex, CandleProperty.Open);
            High = new ScriptPriceSeriesV2(context, seriesIndex, CandleProperty.High);
            Low = new ScriptPriceSeriesV2(context, seriesIndex, CandleProperty.Low);
            Close = new ScriptPriceSeriesV2(context, seriesIndex, CandleProperty.Close);
            Volume = new ScriptPriceSeriesV2(context, seriesIndex, CandleProperty.Volume);
            Time = new ScriptTimeSeriesV2(context, seriesIndex);
        }

        public ISeries<double> Open { get; }
        public ISeries<double> High { get; }
        public ISeries<double> Low { get; }
        public ISeries<double> Close { get; }
        public ISeries<double> Volume { get; }
        public ISeries<DateTime> Time { get; }
        /// <summary>
        /// Total candles loaded for the series, whatever the current position. This is 0 when the
        /// series or context is missing.
        /// </summary>
        public int Count => ScriptSeriesIndexV2.GetCandles(_context, _seriesIndex)?.Count ?? 0;
        public int CurrentBar
        {
            get
            {
                var anchor = ScriptSeriesIndexV2.ResolveAnchorIndex(_context, _seriesIndex);
                // Converts the zero-based anchor into a bar count. An anchor of 4 gives 5, and an
                // anchor of -1 (nothing resolvable) gives 0.
                return anchor >= 0 ? anchor + 1 : 0;
            }
        }

        /// <summary>
        /// For example, IsReady(20) becomes true once the anchor reaches index 19. IsReady(0) is
        /// always true.
        /// </summary>
        public bool IsReady(int requiredBars)
        {
            if (requiredBars < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(requiredBars));
            }

            return CurrentBar >= requiredBars;
        }
    }

    internal static class ScriptSeriesIndexV2
    {
        public static IReadOnlyList<GalteVan.Chart.Interfaces.ICandle>? GetCandles(
            DataCalcContext? context, int seriesIndex)
        {
            // Index 0 is the main Candles list and index n is ExtraDataSeries[n - 1]. Anything
            // absent yields null rather than an exception.
            if (context == null || seriesIndex < 0)
            {
                return null;
            }

            if (seriesIndex == 0)
            {
                return context.Candles;
            }

            var extraIndex = seriesIndex - 1;
            if (context.ExtraDataSeries == null || extraIndex < 0 || extraIndex >= context.ExtraDataSeries.Count)
            {
                return null;
            }

            return context.ExtraDataSeries[extraIndex]?.Candles;
        }

        public static int ResolveIndex(DataCalcContext context, int seriesIndex, int barsAgo)
        {
            if (barsAgo < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(barsAgo));
            }

            // For example, an anchor of 10 with barsAgo 3 resolves to candle 7. An anchor of -1,
            // or a barsAgo larger than the anchor, goes negative and returns -1.
            var resolved = ResolveAnchorIndex(context, seriesIndex) - barsAgo;
            var candles = GetCandles(context, seriesIndex);
            return candles == null || resolved < 0 || resolved >= candles.Count ? -1 : resolved;
        }

        public static int ResolveAnchorIndex(DataCalcContext context, int seriesIndex)
        {
            var candles = GetCandles(context, seriesIndex);
            if (candles == null || candles.Count == 0)
            {
                return -1;
            }

            // When this series is the one in progress, its own progress is the anchor.
            // Otherwise the series is anchored by the current event's close time.
            if (context.BarsInProgress == seriesIndex &&
                context.CurrentBarsBySeries != null &&
                seriesIndex < context.CurrentBarsBySeries.Length &&
                context.CurrentBarsBySeries[seriesIndex] > 0)
            {
                // CurrentBarsBySeries holds a one-based count, hence the minus one. It is clamped
                // to the last loaded candle, so a count of 5 over 3 candles gives index 2.
                return Math.Min(candles.Count - 1, context.CurrentBarsBySeries[seriesIndex] - 1);
            }

            var eventCloseTime = ResolveCurrentEventCloseTime(context);
            // A default close time means no current event could be found, so the series has no
            // anchor.
            if (eventCloseTime == default)
            {
                return -1;
            }

            // Binary search for the last candle whose close time is not after the event's close
            // time; this relies on candles being ordered by ct. For example, with closes at 10:00,
            // 10:05 and 10:10 and an event at 10:07, the result is 1. An event before every close
            // leaves -1.
            int min = 0, max = candles.Count - 1, result = -1;
            while (min <= max)
            {
                var mid = min + ((max - min) / 2);
                if (candles[mid].ct <= eventCloseTime)
                {
                    result = mid;
                    min = mid + 1;
                }
                else
                {
                    max = mid - 1;
                }
            }
            return result;
        }

        private static DateTime ResolveCurrentEventCloseTime(DataCalcContext context)
        {
            // Finds the close time of the bar currently being processed in the series that is in
            // progress.
            var barsInProgress = context.BarsInProgress;
            var candles = GetCandles(context, barsInProgress);
            if (candles == null || candles.Count == 0)
            {
                return default;
            }

            var eventIndex = -1;
            if (context.CurrentBarsBySeries != null && barsInProgress >= 0 &&
                barsInProgress < context.CurrentBarsBySeries.Length)
            {
                eventIndex = context.CurrentBarsBySeries[barsInProgress] - 1;
            }
            // When the per-series count is missing or not positive, the main series falls back to
            // context.CurrentBar. Other series have no fallback and get the default time.
            if (eventIndex < 0 && barsInProgress == 0)
            {
                eventIndex = context.CurrentBar - 1;
            }

            return eventIndex >= 0 && eventIndex < candles.Count
                ? candles[eventIndex].ct
                : default;
        }
    }

    internal sealed class ScriptPriceSeriesV2 : Series<double>
    {
        private readonly DataCalcContext _context;
        private readonly int _seriesIndex;
        private readonly CandleProperty _property;
        public ScriptPriceSeriesV2(DataCalcContext context, int seriesIndex, CandleProperty property)
        {
            _context = context;
            _seriesIndex = seriesIndex;
            _property = property;
        }

        internal int SeriesIndex => _seriesIndex;

        /// <summary>
        /// Recomputes the candle index on each read, so the same barsAgo can return different
        /// candles as the context advances. An unresolvable index or an unlisted property gives 0.
        /// </summary>
        public override double this[int barsAgo]
        {
            get
            {
                var index = ScriptSeriesIndexV2.ResolveIndex(_context, _seriesIndex, barsAgo);
                var candles = ScriptSeriesIndexV2.GetCandles(_context, _seriesIndex);
                if (index < 0 || candles == null)
                {
                    return 0d;
                }

                var candle = candles[index];
                return _property switch
                {
                    CandleProperty.Open => candle.O,
                    CandleProperty.High => candle.H,
                    CandleProperty.Low => candle.L,
                    CandleProperty.Close => candle.C,
                    CandleProperty.Volume => candle.V,
                    _ => 0d
                };
            }
            set => base[barsAgo] = value;
        }
    }

    internal sealed class ScriptTimeSeriesV2 : Series<DateTime>
    {
        private readonly DataCalcContext _context;
        private readonly int _seriesIndex;

        public ScriptTimeSeriesV2(DataCalcContext context, int seriesIndex)
        {
            _context = context;
            _seriesIndex = seriesIndex;
        }

        internal int SeriesIndex => _seriesIndex;

        public override DateTime this[int barsAgo]
        {
            get
            {
                var index = ScriptSeriesIndexV2.ResolveIndex(_context, _seriesIndex, barsAgo);
                var candles = ScriptSeriesIndexV2.GetCandles(_context, _seriesIndex);
                // Returns the candle's t field, while anchoring in ScriptSeriesIndexV2 compares
                // ct. An unresolvable index gives default(DateTime).
                return index < 0 || candles == null ? default : candles[index].t;
            }
            set => base[barsAgo] = value;
        }
    }}
