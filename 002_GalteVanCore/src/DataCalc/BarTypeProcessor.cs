using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc.Bars;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GalteVan.Core.DataCalc
{
    /// <summary>
    /// Processor for handling bar type conversions in DataSeries
    /// </summary>
    public class BarTypeProcessor
    {
        private readonly DataSeriesParams _dataSeriesParams;
        private BarBuilderContext _context;
        private IBarBuilder _builder;

        /// <summary>
        /// A null params argument throws. The builder is created at once, so PreparedBuilder is
        /// never null after construction.
        /// </summary>
        public BarTypeProcessor(DataSeriesParams dataSeriesParams)
        {
            _dataSeriesParams = dataSeriesParams ?? throw new ArgumentNullException(nameof(dataSeriesParams));
            InitializeBuilder();
        }

        /// <summary>
        /// Current bar type being used
        /// </summary>
        public BarType BarType => _dataSeriesParams.BarType;

        /// <summary>
        /// Process raw candles and return converted bar type
        /// </summary>
        /// <param name="rawCandles">Raw candlestick data</param>
        /// <returns>Converted bar data</returns>
        public ObservableCollection<ICandle> ProcessCandles(ObservableCollection<ICandle> rawCandles)
        {
            // Null or empty input is returned as the same instance, not as a new collection.
            if (rawCandles == null || rawCandles.Count == 0)
                return rawCandles;

            return ProcessCandles((IEnumerable<ICandle>)rawCandles);
        }

        /// <summary>
        /// Process raw candles and return converted bar type.
        /// </summary>
        /// <param name="rawCandles">Raw candlestick data</param>
        /// <returns>Converted bar data</returns>
        public ObservableCollection<ICandle> ProcessCandles(IEnumerable<ICandle> rawCandles)
        {
            if (rawCandles == null)
                return new ObservableCollection<ICandle>();

            // Reinitialize builder to ensure clean state
            InitializeBuilder();

            var processedBars = new ObservableCollection<ICandle>();

            foreach (var bar in rawCandles)
            {
                if (bar == null)
                    continue;

                // Process through builder
                var result = _builder.ProcessBaseBar(bar);
                BarSeriesBuilder.ApplyUpdates(processedBars, result);
            }

            // Flush any remaining incomplete bars
            var flushResult = _builder.Flush();
            BarSeriesBuilder.ApplyUpdates(processedBars, flushResult);

            return processedBars;
        }

        /// <summary>
        /// Reusable builder configured for this series, primarily for live updates.
        /// </summary>
        public IBarBuilder PreparedBuilder => _builder;

        /// <summary>
        /// Series parameters used by this processor.
        /// </summary>
        public DataSeriesParams DataSeriesParams => _dataSeriesParams;

        /// <summary>
        /// Indicates if live updates can reuse the prepared builder instead of reprocessing.
        /// </summary>
        public bool HasPreparedLiveBuilder => _builder != null && _dataSeriesParams.BarType != BarType.Time;

        /// <summary>
        /// Process a single candle through the configured bar type
        /// </summary>
        /// <param name="rawCandle">Raw candlestick data</param>
        /// <returns>Processed bars (may be 0, 1, or many)</returns>
        public List<ICandle> ProcessCandle(ICandle rawCandle)
        {
            // Uses the shared builder, so its state continues from earlier calls. Updates that
            // carry no candle are dropped.
            if (rawCandle == null)
                return new List<ICandle>();

            var updates = _builder.ProcessBaseBar(rawCandle);
            return updates
                .Where(update => update.Candle != null)
                .Select(update => update.Candle!)
                .ToList();
        }

        /// <summary>
        /// Reset the processor state
        /// </summary>
        public void Reset()
        {
            // Resets the existing builder with the current context without creating a new builder.
            _builder?.Reset(_context);
        }

        /// <summary>
        /// Change the bar type and reinitialize processing state
        /// </summary>
        /// <param name="newBarType">New bar type to use</param>
        public void UpdateBarType(BarType newBarType)
        {
            if (_dataSeriesParams.BarType != newBarType)
            {
                _dataSeriesParams.BarType = newBarType;
                // Only the Custom bar type keeps a custom bar type name.
                if (newBarType != BarType.Custom)
                    _dataSeriesParams.CustomBarTypeName = null;
                InitializeBuilder();
            }
        }

        public void UpdateCustomBarType(string customBarTypeName)
        {
            // The name comparison ignores case, so a change of case alone does not rebuild the
            // builder.
            if (_dataSeriesParams.BarType != BarType.Custom ||
                !string.Equals(_dataSeriesParams.CustomBarTypeName, customBarTypeName, StringComparison.OrdinalIgnoreCase))
            {
                _dataSeriesParams.BarType = BarType.Custom;
                _dataSeriesParams.CustomBarTypeName = customBarTypeName;
                InitializeBuilder();
            }
        }

        public void UpdateRenkoSettings(int trendTicks, int reversalTicks, int openOffsetTicks)
        {
            // Renko settings are stored only for UniRenko and RENRITRORenko. For other bar types the
            // call changes nothing.
            if (_dataSeriesParams.BarType == BarType.UniRenko ||
                _dataSeriesParams.BarType == BarType.RENRITRORenko)
            {
                _dataSeriesParams.RenkoTrendTicks = trendTicks;
                _dataSeriesParams.RenkoReversalTicks = reversalTicks;
                _dataSeriesParams.RenkoOpenOffsetTicks = openOffsetTicks;
                InitializeBuilder();
            }
        }

        private void InitializeBuilder()
        {
            // The context is created before the builder so that Reset receives the new parameters.
            _context = new BarBuilderContext(_dataSeriesParams);
            _builder = BarBuilderRegistry.Create(_dataSeriesParams);
            _builder.Reset(_context);
        }
    }
}
