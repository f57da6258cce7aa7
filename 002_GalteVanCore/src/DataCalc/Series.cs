using System;
using System.Collections.Generic;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Enums;

namespace GalteVan.Core.DataCalc
{
    /// <summary>
    /// Values of one script output (or one candle field) per bar. The indexer counts bars ago from
    /// the bar being calculated: [0] is the current bar, [1] the one before. GetValueAt and
    /// IsValidPoint take the bar's position from the oldest bar (0), as the chart reads them.
    /// A series made with a candle property reads that field of the context's candles (of extra
    /// series ExtraSeriesIndex when IsExtraSeries); any other series holds what scripts write. A
    /// series without a context (not yet added to a script) takes positions as they are.
    /// </summary>
    public class Series<T> : ISeries<T>, IBoundSeries
    {
        private readonly List<T> _values = new List<T>();
        private readonly List<bool> _valid = new List<bool>();

        public Series()
        {
        }

        public Series(DataCalcContext dataCalcContext, CandleProperty candleProperty, int extraSeriesIndex)
        {
            DataCalcContext = dataCalcContext;
            CandleProperty = candleProperty;
            ExtraSeriesIndex = extraSeriesIndex;
            IsExtraSeries = extraSeriesIndex >= 0;
        }

        public DataCalcContext DataCalcContext { get; internal set; }

        DataCalcContext IBoundSeries.DataCalcContext
        {
            get => DataCalcContext;
            set => DataCalcContext = value;
        }

        public CandleProperty CandleProperty { get; }

        public int ExtraSeriesIndex { get; set; }

        public bool IsExtraSeries { get; set; }

        public string Name { get; set; }

        private bool IsCandleSeries => CandleProperty != CandleProperty.Unset && DataCalcContext != null;

        public virtual T this[int barsAgo]
        {
            get => GetValueAt(ToPosition(barsAgo));
            set => SetValueAt(ToPosition(barsAgo), value);
        }

        public int Count => IsCandleSeries ? (GetCandles()?.Count ?? 0) : _values.Count;

        public T GetValueAt(int index)
        {
            if (IsCandleSeries)
            {
                var candles = GetCandles();
                if (candles == null || index < 0 || index >= candles.Count)
                    return default;
                return ReadCandle(candles[index]);
            }

            return index >= 0 && index < _values.Count ? _values[index] : default;
        }

        public T[] GetRange(int startIndex, int count)
        {
            var result = new T[Math.Max(0, count)];
            for (var i = 0; i < result.Length; i++)
                result[i] = GetValueAt(startIndex + i);
            return result;
        }

        /// <summary>
        /// A written series counts a point as valid once a value was written there (or SetValid
        /// marked it); a candle series counts every loaded candle.
        /// </summary>
        public bool IsValidPoint(int index)
        {
            if (IsCandleSeries)
                return index >= 0 && index < Count;

            return index >= 0 && index < _valid.Count && _valid[index];
        }

        public void SetValid(int index)
        {
            if (index < 0)
                return;
            Grow(index);
            _valid[index] = true;
        }

        public void Clear()
        {
            _values.Clear();
            _valid.Clear();
        }

        public virtual void Reset()
        {
            Clear();
        }

        /// <summary>
        /// Drops written values past the given number of bars (after the last bar was removed).
        /// </summary>
        void IBoundSeries.TrimTo(int count)
        {
            if (count < 0)
                count = 0;
            if (_values.Count > count)
            {
                _values.RemoveRange(count, _values.Count - count);
                _valid.RemoveRange(count, _valid.Count - count);
            }
        }

        public override string ToString() => Name ?? base.ToString();

        private int ToPosition(int barsAgo)
        {
            if (DataCalcContext == null)
                return barsAgo;

            return CurrentBarCount() - 1 - barsAgo;
        }

        private int CurrentBarCount()
        {
            var context = DataCalcContext;
            if (IsExtraSeries)
            {
                var seriesIndex = ExtraSeriesIndex + 1;
                return context.CurrentBarsBySeries != null && seriesIndex < context.CurrentBarsBySeries.Length
                    ? context.CurrentBarsBySeries[seriesIndex]
                    : 0;
            }

            return context.CurrentBar;
        }

        private void SetValueAt(int index, T value)
        {
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index), "No bar at that position.");

            Grow(index);
            _values[index] = value;
            _valid[index] = true;
        }

        private void Grow(int index)
        {
            while (_values.Count <= index)
            {
                _values.Add(default);
                _valid.Add(false);
            }
        }

        private IReadOnlyList<ICandle> GetCandles()
        {
            var context = DataCalcContext;
            if (!IsExtraSeries)
                return context.Candles;

            return ExtraSeriesIndex >= 0 && ExtraSeriesIndex < context.ExtraDataSeries.Count
                ? context.ExtraDataSeries[ExtraSeriesIndex].Candles
                : null;
        }

        private T ReadCandle(ICandle candle)
        {
            if (candle == null)
                return default;

            if (CandleProperty == CandleProperty.DateTime)
                return (T)(object)candle.t;

            double value = CandleProperty switch
            {
                CandleProperty.Open => candle.O,
                CandleProperty.High => candle.H,
                CandleProperty.Low => candle.L,
                CandleProperty.Close => candle.C,
                CandleProperty.Volume => candle.V,
                _ => 0d
            };

            if (typeof(T) == typeof(double))
                return (T)(object)value;

            return (T)Convert.ChangeType(value, typeof(T));
        }
    }

    /// <summary>
    /// A script's own series, whatever its value type: bound to the script's context, cleared and
    /// trimmed with the bars.
    /// </summary>
    internal interface IBoundSeries
    {
        DataCalcContext DataCalcContext { get; set; }

        void Clear();

        void TrimTo(int count);
    }
}
