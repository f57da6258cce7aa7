/*
 * Builds time-ordered research bars from chart candles, can attach indicator readings to each bar,
 * and assembles a dataset from a request and a set of bars. FromCandles sorts the candles by time
 * and copies price, volume and extra candle fields onto each bar. The indicator overload also
 * attaches values read from indicator series and from indicators that report research features.
 * BuildDataset keeps bars inside the request's date window, sorts them, normalizes the request's
 * settings, and passes bars and settings to the feature builder to get rows. The indicator helpers
 * catch exceptions, so an indicator or series that throws gives no values instead of stopping the
 * build.
 */
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GalteVan.Core.ResearchLab
{
    public class ResearchDatasetBuilder
    {
        /// <summary>
        /// Produces the dataset rows. The constructor rejects null, so this field is never null
        /// afterward.
        /// </summary>
        private readonly ResearchFeatureBuilder _featureBuilder;

        public ResearchDatasetBuilder()
            : this(new ResearchFeatureBuilder())
        {
        }

        public ResearchDatasetBuilder(ResearchFeatureBuilder featureBuilder)
        {
            _featureBuilder = featureBuilder ?? throw new ArgumentNullException(nameof(featureBuilder));
        }

        /// <summary>
        /// Both ends of the date window are inclusive: a bar stamped exactly at StartDate or
        /// EndDate is kept. Id and CreatedAt are new on every call, so two calls with the same
        /// input give datasets that are not equal.
        /// </summary>
        public ResearchDataset BuildDataset(ResearchDatasetRequest request, IEnumerable<ResearchBar> bars)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(bars);

            // OrderBy is a stable sort, so bars that share a timestamp keep their input order. The
            // feature builder receives the bars in ascending time.
            var orderedBars = bars
                .Where(bar => bar.Time >= request.StartDate && bar.Time <= request.EndDate)
                .OrderBy(bar => bar.Time)
                .ToList();

            // All four settings are normalized, but only OpeningRange and LabelSettings reach the
            // feature builder. FeaturePack and Pipeline are only stored on the result.
            var openingRange = ResearchOpeningRangeSettings.Normalize(request.OpeningRange);
            var labelSettings = ResearchTargetLabelSettings.Normalize(request.LabelSettings);
            var featurePack = ResearchFeaturePackSettings.Normalize(request.FeaturePack);
            var pipeline = ResearchPipelineMetadata.Normalize(request.Pipeline);

            var rows = _featureBuilder.BuildFeatureRows(
                orderedBars,
                request.FutureLookaheadBars,
                openingRange,
                labelSettings);

            // A blank or whitespace-only name falls back to symbol and timeframe. For example,
            // Symbol "ES" and Timeframe "5m" give "ES 5m dataset".
            return new ResearchDataset
            {
                Id = Guid.NewGuid(),
                Name = string.IsNullOrWhiteSpace(request.Name)
                    ? request.Symbol + " " + request.Timeframe + " dataset"
                    : request.Name.Trim(),
                Symbol = request.Symbol,
                ConnectionName = request.ConnectionName ?? string.Empty,
                ConnectionId = request.ConnectionId,
                Timeframe = request.Timeframe,
                StartDate = request.StartDate,
                EndDate = request.EndDate,
                OpeningRange = openingRange.Clone(),
                LabelSettings = labelSettings.Clone(),
                FeaturePack = featurePack.Clone(),
                Pipeline = pipeline.Clone(),
                Rows = rows,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Null candles are dropped and a null symbol or timeframe becomes an empty string. A
        /// missing TradeCount is stored as 0 in the metadata.
        /// </summary>
        public static List<ResearchBar> FromCandles(string symbol, string timeframe, IEnumerable<ICandle> candles)
        {
            ArgumentNullException.ThrowIfNull(candles);

            return candles
                .Where(candle => candle != null)
                .OrderBy(candle => candle.t)
                .Select(candle => new ResearchBar
                {
                    Symbol = symbol ?? string.Empty,
                    Timeframe = timeframe ?? string.Empty,
                    Time = candle.t,
                    Open = candle.O,
                    High = candle.H,
                    Low = candle.L,
                    Close = candle.C,
                    Volume = candle.V,
                    Metadata =
                    {
                        ["close_time"] = candle.ct,
                        ["bid_volume"] = candle.BidVolume,
                        ["ask_volume"] = candle.AskVolume,
                        ["trade_count"] = candle.TradeCount ?? 0,
                        ["is_closed"] = candle.IsClosed
                    }
                })
                .ToList();
        }

        /// <summary>
        /// Indicator values are read by position: series index i goes onto the i-th candle after
        /// sorting. The indicators must therefore be computed over the same candles in the same
        /// order. A null indicator sequence makes Where throw inside SafeIndicators, which catches
        /// it, so the bars come back without indicator values.
        /// </summary>
        public static List<ResearchBar> FromCandles(
            string symbol,
            string timeframe,
            IEnumerable<ICandle> candles,
            IEnumerable<IndicatorBase> indicators)
        {
            ArgumentNullException.ThrowIfNull(candles);

            var orderedCandles = candles
                .Where(candle => candle != null)
                .OrderBy(candle => candle.t)
                .ToList();
            // The indicator list is built once so that the series builder and the provider builder
            // both see the same indicators.
            var indicatorList = SafeIndicators(indicators).ToList();
            var indicatorSeries = BuildIndicatorSeries(indicatorList);
            var featureProviders = BuildIndicatorFeatureProviders(indicatorList);
            var result = new List<ResearchBar>(orderedCandles.Count);

            for (int index = 0; index < orderedCandles.Count; index++)
            {
                var candle = orderedCandles[index];
                var bar = new ResearchBar
                {
                    Symbol = symbol ?? string.Empty,
                    Timeframe = timeframe ?? string.Empty,
                    Time = candle.t,
                    Open = candle.O,
                    High = candle.H,
                    Low = candle.L,
                    Close = candle.C,
                    Volume = candle.V,
                    Metadata =
                    {
                        ["close_time"] = candle.ct,
                        ["bid_volume"] = candle.BidVolume,
                        ["ask_volume"] = candle.AskVolume,
                        ["trade_count"] = candle.TradeCount ?? 0,
                        ["is_closed"] = candle.IsClosed
                    }
                };

                // When a series is too short, marks the point invalid, or holds NaN or infinity,
                // the header is left out of that bar rather than set to zero.
                foreach (var indicator in indicatorSeries)
                {
                    if (TryGetSeriesValue(indicator.Series, index, out var value))
                    {
                        bar.Indicators[indicator.Header] = value;
                    }
                }

                // Providers are asked for features at each bar index. A feature with a blank name
                // or a non-finite value is skipped. A provider named "MyInd" reporting " slope "
                // writes "MyInd.slope". These keys do not pass through MakeUniqueHeader, so a
                // later write to the same key replaces the earlier value.
                foreach (var provider in featureProviders)
                {
                    foreach (var feature in SafeResearchFeatures(provider.Provider, index))
                    {
                        if (string.IsNullOrWhiteSpace(feature.Name) || double.IsNaN(feature.Value) || double.IsInfinity(feature.Value))
                        {
                            continue;
                        }

                        bar.Indicators[provider.Header + "." + SafeName(feature.Name, "feature")] = feature.Value;
                    }
                }

                result.Add(bar);
            }

            return result;
        }

        private sealed record ResearchIndicatorSeries(string Header, ISeries<double> Series);

        private sealed record ResearchIndicatorFeatureProvider(string Header, IResearchFeatureProvider Provider);

        /// <summary>
        /// Series are collected in this order for each indicator: the indicator itself when it has
        /// no plots, then each plot, then its public series properties. Deduplication uses
        /// usedSeries, so a property that returns a series already listed as a plot keeps the
        /// plot's header.
        /// </summary>
        private static IReadOnlyList<ResearchIndicatorSeries> BuildIndicatorSeries(IEnumerable<IndicatorBase> indicators)
        {
            if (indicators == null)
            {
                return Array.Empty<ResearchIndicatorSeries>();
            }

            var result = new List<ResearchIndicatorSeries>();
            var usedSeries = new HashSet<ISeries<double>>();
            var usedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var indicator in SafeIndicators(indicators))
            {
                var indicatorName = SafeName(indicator.Name, indicator.GetType().Name);
                var plots = SafePlots(indicator);

                if (plots.Count == 0)
                {
                    AddIndicatorSeries(result, usedSeries, usedHeaders, indicator, indicatorName);
                }

                // An indicator "EMA" with one plot named "Value" and no DataSource is added as the
                // series "EMA.Value", read from the indicator itself.
                for (int index = 0; index < plots.Count; index++)
                {
                    var plot = plots[index];
                    // An unnamed plot is named by its 1-based position, for example "plot2" for
                    // the second plot.
                    var plotName = SafeName(plot.Name, "plot" + (index + 1));
                    // Only the first plot falls back to the indicator itself. Any later plot
                    // without a DataSource is null and is skipped in AddIndicatorSeries.
                    var series = plot.DataSource ?? (index == 0 ? indicator : null);
                    AddIndicatorSeries(result, usedSeries, usedHeaders, series, indicatorName + "." + plotName);
                }

                foreach (var property in SafeSeriesProperties(indicator))
                {
                    var series = SafeGetSeriesProperty(indicator, property);
                    AddIndicatorSeries(result, usedSeries, usedHeaders, series, indicatorName + "." + property.Name);
                }
            }

            return result;
        }

        /// <summary>
        /// The header is the indicator's name, or its type name when the name is blank. Headers are
        /// not made unique here, so two providers with the same name write to the same bar keys.
        /// </summary>
        private static IReadOnlyList<ResearchIndicatorFeatureProvider> BuildIndicatorFeatureProviders(IEnumerable<IndicatorBase> indicators)
        {
            if (indicators == null)
            {
                return Array.Empty<ResearchIndicatorFeatureProvider>();
            }

            return SafeIndicators(indicators)
                .OfType<IResearchFeatureProvider>()
                .Select(provider =>
                {
                    var indicator = provider as IndicatorBase;
                    return new ResearchIndicatorFeatureProvider(
                        SafeName(indicator?.Name, indicator?.GetType().Name ?? "indicator"),
                        provider);
                })
                .ToList();
        }

        /// <summary>
        /// A series is skipped if it is null, already listed, or empty at build time, including
        /// when Count throws. A series that fills up only after this point is never read.
        /// </summary>
        private static void AddIndicatorSeries(
            ICollection<ResearchIndicatorSeries> result,
            ISet<ISeries<double>> usedSeries,
            ISet<string> usedHeaders,
            ISeries<double> series,
            string header)
        {
            if (series == null || usedSeries.Contains(series) || SafeSeriesCount(series) == 0)
            {
                return;
            }

            usedSeries.Add(series);
            result.Add(new ResearchIndicatorSeries(MakeUniqueHeader(header, usedHeaders), series));
        }

        /// <summary>
        /// ToList forces the enumeration inside the try. An exception from a lazy source, or a null
        /// source, then drops every indicator instead of failing later.
        /// </summary>
        private static IEnumerable<IndicatorBase> SafeIndicators(IEnumerable<IndicatorBase> indicators)
        {
            try
            {
                return indicators.Where(indicator => indicator != null).ToList();
            }
            catch
            {
                return Array.Empty<IndicatorBase>();
            }
        }

        /// <summary>
        /// A Plots getter that throws is treated the same as an indicator with no plots.
        /// </summary>
        private static IReadOnlyList<Plot> SafePlots(IndicatorBase indicator)
        {
            try
            {
                if (indicator?.Plots == null)
                {
                    return Array.Empty<Plot>();
                }

                return indicator.Plots.Where(plot => plot != null).ToList();
            }
            catch
            {
                return Array.Empty<Plot>();
            }
        }

        /// <summary>
        /// Matches public instance properties whose type can be assigned to ISeries&lt;double&gt;,
        /// except the one named exactly "Input". Indexed properties match too; their GetValue call
        /// fails and is caught in SafeGetSeriesProperty.
        /// </summary>
        private static IReadOnlyList<PropertyInfo> SafeSeriesProperties(IndicatorBase indicator)
        {
            try
            {
                if (indicator == null)
                {
                    return Array.Empty<PropertyInfo>();
                }

                return indicator.GetType()
                    .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Where(property => typeof(ISeries<double>).IsAssignableFrom(property.PropertyType)
                        && !string.Equals(property.Name, "Input", StringComparison.Ordinal))
                    .ToList();
            }
            catch
            {
                return Array.Empty<PropertyInfo>();
            }
        }

        private static ISeries<double> SafeGetSeriesProperty(IndicatorBase indicator, PropertyInfo property)
        {
            try
            {
                return property?.GetValue(indicator) as ISeries<double>;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The features are copied with ToList inside the try, so an exception during lazy
        /// enumeration is caught here too.
        /// </summary>
        private static IEnumerable<ResearchIndicatorFeature> SafeResearchFeatures(IResearchFeatureProvider provider, int barIndex)
        {
            try
            {
                return provider?.GetResearchFeatures(barIndex)?.ToList() ?? Enumerable.Empty<ResearchIndicatorFeature>();
            }
            catch
            {
                return Enumerable.Empty<ResearchIndicatorFeature>();
            }
        }

        /// <summary>
        /// Returns false with value 0 when the index is outside the series, the point is invalid,
        /// the read throws, or the value is NaN or infinity. Callers use only the returned flag.
        /// </summary>
        private static bool TryGetSeriesValue(ISeries<double> series, int index, out double value)
        {
            value = 0;
            if (series == null || index < 0 || index >= SafeSeriesCount(series))
            {
                return false;
            }

            try
            {
                if (!series.IsValidPoint(index))
                {
                    return false;
                }

                value = series.GetValueAt(index);
                return !double.IsNaN(value) && !double.IsInfinity(value);
            }
            catch
            {
                return false;
            }
        }

        private static int SafeSeriesCount(ISeries<double> series)
        {
            try
            {
                return series?.Count ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Case-insensitive suffixing: if "EMA.Value" is taken, the next gets "EMA.Value_2", then
        /// "EMA.Value_3". "ema.value" also collides with "EMA.Value" and gets a suffix.
        /// usedHeaders.Add both tests and reserves the key.
        /// </summary>
        private static string MakeUniqueHeader(string value, ISet<string> usedHeaders)
        {
            var cleanValue = SafeName(value, "indicator").Trim();
            var key = cleanValue;
            var suffix = 2;

            while (!usedHeaders.Add(key))
            {
                key = $"{cleanValue}_{suffix++}";
            }

            return key;
        }

        /// <summary>
        /// Trims the value, or returns the fallback unchanged when the value is null, empty or
        /// whitespace.
        /// </summary>
        private static string SafeName(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }
    }
}
