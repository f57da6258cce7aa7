/*
 * Drives the research lab end to end from generated data: bars pass through the feature and
 * dataset builders, the resulting rows feed the pattern, cost, walk-forward and market scanners,
 * and storage with the job manager writes jobs, reports and datasets to disk. Each
 * ResearchLabTests instance owns a fresh temporary folder that Dispose deletes. Its static
 * builders (MakeBars, Row, Dataset, ScanDataset, MarketDataset) are reused by
 * ResearchLabCommandBridgeTests. That class calls the bridge by tool name, with argument
 * dictionaries or typed text, points GALTEVAN_RESEARCH_ENGINE at the script StandInPath finds,
 * clears GALTEVAN_PYTHON, and restores both on dispose.
 */
using System.Globalization;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataCalc.Performance;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Model.Model;
using GalteVan.Core.ResearchLab;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalteVan.Tests
{
    /// <summary>
    /// Research Lab jobs on a temporary storage folder per test: features and datasets from bars,
    /// pattern scans with costs and walk-forward, market scans, stored jobs and reports.
    /// </summary>
    public class ResearchLabTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so this folder and the storage under
        /// it are never shared between tests.
        /// </summary>
        private readonly string _folder;
        private readonly ResearchLabStorage _storage;

        public ResearchLabTests()
        {
            // The "N" format yields 32 hex digits without hyphens, which gives every instance its
            // own folder name under the temp directory.
            _folder = Path.Combine(Path.GetTempPath(), "GalteVanResearchTests", Guid.NewGuid().ToString("N"));
            // Every storage folder the tests read (DatasetsPath, JobsPath, ReportsPath,
            // ExportsPath) lies below this root, so one recursive delete of _folder clears them
            // all.
            _storage = new ResearchLabStorage(Path.Combine(_folder, "ResearchLab"));
        }

        public void Dispose()
        {
            try
            {
                // Deletes the whole per-test tree recursively. An IOException, such as a file
                // still held open at teardown, is swallowed so that cleanup never fails a test.
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }

        // ------------------------------------------------------------------ data

        /// <summary>
        /// 5-minute bars from 14:30 to 20:55 UTC each day (the same calendar day in New York), an
        /// oscillating upward path with a volume cycle.
        /// </summary>
        internal static List<ResearchBar> MakeBars(int count, double start = 100, string symbol = "ES", string timeframe = "5 Minute")
        {
            var bars = new List<ResearchBar>();
            // Bars start at 14:30 UTC. The clock advances 5 minutes per bar and wraps at 21:00 to
            // 14:30 of the next calendar day.
            var time = new DateTime(2024, 1, 2, 14, 30, 0, DateTimeKind.Utc);
            var price = start;
            for (var i = 0; i < count; i++)
            {
                var open = price;
                // Close = open × (1 + 0.004·sin(i/6) + 0.0005). This is a swing of ±0.4% with a
                // period of about 38 bars (2π×6) on top of a steady 0.05% drift. For i = 0 the
                // sine is 0, so a start of 100 closes at 100.05.
                var close = open * (1 + 0.004 * Math.Sin(i / 6.0) + 0.0005);
                // High sits 0.1% above the larger of open and close, and Low 0.1% below the
                // smaller, so every bar's range strictly contains its body. Volume runs 1000, 1150
                // … 1900 and repeats every 7 bars.
                bars.Add(new ResearchBar
                {
                    Time = time,
                    Symbol = symbol,
                    Timeframe = timeframe,
                    Open = open,
                    High = Math.Max(open, close) * 1.001,
                    Low = Math.Min(open, close) * 0.999,
                    Close = close,
                    Volume = 1000 + (i % 7) * 150
                });
                // Each open equals the previous close, so consecutive bars never gap, not even
                // across the overnight jump. Tests that need a gap edit a bar afterwards.
                price = close;
                time = time.AddMinutes(5);
                // 14:30 through 20:55 is 78 bars. Day two therefore begins at index 78, and the
                // gap test relies on that index.
                if (time.Hour >= 21)
                    time = time.Date.AddDays(1).AddHours(14).AddMinutes(30);
            }

            return bars;
        }

        internal static ResearchFeatureRow Row(DateTime time, double? futureReturn, params (string Key, double Value)[] features)
        {
            // Every row shares the same OHLC (100/101/99/100), symbol and timeframe, and only
            // FutureReturn10Bars is labelled. Scanners fed these rows therefore see only the
            // features and that one return.
            var row = new ResearchFeatureRow { Time = time, Symbol = "ES", Timeframe = "5 Minute", Open = 100, High = 101, Low = 99, Close = 100, FutureReturn10Bars = futureReturn };
            foreach (var (key, value) in features)
                row.Features[key] = value;
            return row;
        }

        internal static ResearchDataset Dataset(List<ResearchFeatureRow> rows, string symbol = "ES", string name = "ES 5m")
        {
            // StartDate and EndDate are fixed ten days apart, whatever times the rows carry. The
            // pattern scan's TradesPerDay of 3 for 30 trades matches this ten-day span, not the
            // single day the scan rows cover.
            return new ResearchDataset
            {
                Name = name,
                Symbol = symbol,
                Timeframe = "5 Minute",
                StartDate = new DateTime(2024, 1, 1),
                EndDate = new DateTime(2024, 1, 11),
                Rows = rows
            };
        }

        /// <summary>
        /// Writes a dataset in the plain .json form LoadDataset and GetDatasetSummaries read beside
        /// the encrypted one (the encrypted form needs DPAPI, which runs only on Windows).
        /// </summary>
        private string SavePlainDataset(ResearchDataset dataset)
        {
            // The file name joins the dataset Id and Name. Storage lists and loads plain datasets
            // it finds in DatasetsPath, which lets these tests add datasets without going through
            // SaveDataset.
            var path = Path.Combine(_storage.DatasetsPath, $"{dataset.Id}_{dataset.Name}.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(dataset));
            return path;
        }

        // ------------------------------------------------------------------ features

        [Fact]
        public void BuildDataset_FromCandles_KeepsTheRequestedRangeInTimeOrderWithFeaturesAndLabels()
        {
            // 100 bars span two days: 78 on the first and 22 on the second.
            var source = MakeBars(100);
            // Candles get bid volume of 40% and ask volume of 60% of total volume, so the expected
            // order-flow values below are fixed ratios.
            var candles = source
                .Select(bar => (ICandle)new Candle
                {
                    t = bar.Time, ct = bar.Time.AddMinutes(5), O = bar.Open, H = bar.High, L = bar.Low, C = bar.Close, V = bar.Volume,
                    BidVolume = bar.Volume * 0.4, AskVolume = bar.Volume * 0.6, IsClosed = true
                })
                .Reverse()
                .ToList();
            // The list is reversed to newest first, and a null is inserted at index 3. The
            // assertions require FromCandles to skip the null and return all 100 bars oldest
            // first, at their original times.
            candles.Insert(3, null!);

            var bars = ResearchDatasetBuilder.FromCandles("ES", "5 Minute", candles);

            Assert.Equal(100, bars.Count);
            Assert.Equal(source.Select(bar => bar.Time), bars.Select(bar => bar.Time));
            // Candle-only fields land in Metadata. bid_volume is 0.4 × volume; trade_count is 0
            // because these candles set no trade count; is_closed mirrors IsClosed.
            Assert.Equal((0.4 * source[7].Volume, 0, true), ((double)bars[7].Metadata["bid_volume"], (int)bars[7].Metadata["trade_count"], (bool)bars[7].Metadata["is_closed"]));

            // The range source[10]..source[89] is inclusive at both ends, which gives the 80 rows
            // asserted below.
            var request = new ResearchDatasetRequest
            {
                Symbol = "ES",
                Timeframe = "5 Minute",
                ConnectionName = "Sim",
                StartDate = source[10].Time,
                EndDate = source[89].Time,
                LabelSettings = new ResearchTargetLabelSettings { LookaheadBars = 0, ProfitTargetPercent = 5, StopLossPercent = double.NaN },
                FeaturePack = new ResearchFeaturePackSettings { Name = " ", SelectedFeatures = { "atr14", " ATR14 ", "" } }
            };

            // The request carries invalid label settings (lookahead 0, a profit target of 5, a NaN
            // stop) and a blank pack name. They come back as the defaults 10, 0.25, 0.003 and
            // "balanced". The selected features are trimmed, matched without regard to case and
            // stripped of blanks, which leaves a single "atr14".
            var dataset = new ResearchDatasetBuilder().BuildDataset(request, bars);

            // A blank request name yields "<symbol> <timeframe> dataset".
            Assert.Equal("ES 5 Minute dataset", dataset.Name);
            Assert.Equal(80, dataset.Rows.Count);
            Assert.Equal(source[10].Time, dataset.Rows[0].Time);
            Assert.Equal(source[89].Time, dataset.Rows[^1].Time);
            Assert.Equal((10, 0.25, 0.003), (dataset.LabelSettings.LookaheadBars, dataset.LabelSettings.ProfitTargetPercent, dataset.LabelSettings.StopLossPercent));
            Assert.Equal("balanced", dataset.FeaturePack.Name);
            Assert.Equal(new[] { "atr14" }, dataset.FeaturePack.SelectedFeatures);
            // Order flow comes from the candles' bid and ask volume: asks 60% of volume.
            Assert.Equal(0.2, dataset.Rows[0].Features["orderflow_delta_ratio"], 9);
            // Rows[10] is source[20] because the rows start at source[10]; its five-bar return
            // reaches forward to source[25].
            Assert.Equal((source[25].Close - source[20].Close) / source[20].Close, dataset.Rows[10].FutureReturn5Bars!.Value, 12);
            // The last row is source[89], and source[94] exists among the 100 bars, yet the label
            // is null. Labels are therefore computed only inside the requested range, never from
            // bars past EndDate.
            Assert.Null(dataset.Rows[^1].FutureReturn5Bars);
            Assert.Contains("sfg_tsi", dataset.Rows[40].Features.Keys);

            // A null request throws instead of producing an empty dataset.
            Assert.Throws<ArgumentNullException>(() => new ResearchDatasetBuilder().BuildDataset(null!, bars));
        }

        /// <summary>
        /// An indicator the calculation engine runs: twice the close, plus a research feature per bar.
        /// </summary>
        private sealed class DoubleCloseIndicator : IndicatorBase, IResearchFeatureProvider
        {
            /// <summary>
            /// Assigned only when State reaches DataLoaded. OnBarUpdate and GetResearchFeatures
            /// read it afterwards, so it must not be touched before the engine loads data.
            /// </summary>
            public Series<double> Doubled { get; private set; } = null!;

            public override void OnStateChanged()
            {
                // SetDefaults gives the indicator its Name. That name ("Twice") becomes the key,
                // and the prefix, for every value the dataset builder copies from this indicator.
                if (State == State.SetDefaults)
                    Name = "Twice";
                else if (State == State.DataLoaded)
                    AddSeries(Doubled = new Series<double>());
            }

            /// <summary>
            /// Input[0] is the current bar's value; the assertions compare the result against 2 ×
            /// close.
            /// </summary>
            public override void OnBarUpdate() => Doubled[0] = Input[0] * 2;

            public IEnumerable<ResearchIndicatorFeature> GetResearchFeatures(int barIndex)
            {
                // GetValueAt takes an absolute bar index, matching the barIndex the builder
                // passes. The flag is 1 when the doubled value exceeds 200, that is, when the
                // close exceeds 100.
                yield return new ResearchIndicatorFeature { Name = "above_200", Value = Doubled.GetValueAt(barIndex) > 200 ? 1 : 0 };
                // A NaN feature, which the builder is expected to drop rather than store.
                yield return new ResearchIndicatorFeature { Name = "broken", Value = double.NaN };
            }
        }

        [Fact]
        public void BuildDataset_FromCandlesAndTheIndicatorsTheEngineRanOverThem_CarriesIndicatorFeatures()
        {
            // 60 bars, all within the first day of MakeBars.
            var source = MakeBars(60);
            // The context describes 5-minute bars with a 0.25 tick. Candles are loaded oldest
            // first, the script is added, and Calculate runs it over every candle, which fills
            // Doubled before FromCandles reads it.
            var context = new DataCalcContext(new DataSeriesParams
            {
                Instrument = new Instrument { Symbol = "ES", PriceIncrements = "0.25" },
                DataSeriesType = DataSeriesType.Minute,
                DataSeriesValue = 5
            });
            context.LoadCandles(source.Select(bar => (ICandle)new Candle
            {
                t = bar.Time, ct = bar.Time.AddMinutes(5), O = bar.Open, H = bar.High, L = bar.Low, C = bar.Close, V = bar.Volume, IsClosed = true
            }));
            var indicator = new DoubleCloseIndicator();
            context.AddScript(indicator);
            context.Calculate();

            // Passing the indicator makes FromCandles store its plotted value under its Name, and
            // each research feature under "Name.feature".
            var bars = ResearchDatasetBuilder.FromCandles("ES", "5 Minute", context.Candles, new IndicatorBase[] { indicator });

            Assert.Equal(60, bars.Count);
            Assert.Equal(source[30].Close * 2, bars[30].Indicators["Twice"], 9);
            if (OperatingSystem.IsWindows())
            {
                // Public series properties are found by reflecting over the indicator; where WPF is
                // absent ScriptBase's Brush property cannot be resolved and the builder skips them.
                Assert.Equal(source[30].Close * 2, bars[30].Indicators["Twice.Doubled"], 9);
                Assert.Equal(source[30].Close, bars[30].Indicators["Twice.Close"], 9);
            }

            // MakeBars drifts upward from 100, so the expected flag follows the actual close of
            // bar 30 rather than a fixed 1.
            Assert.Equal(source[30].Close > 100 ? 1 : 0, bars[30].Indicators["Twice.above_200"]);
            Assert.False(bars[30].Indicators.ContainsKey("Twice.broken"));

            // The range covers all 60 bars, so dataset row i is bar i.
            var dataset = new ResearchDatasetBuilder().BuildDataset(
                new ResearchDatasetRequest { Symbol = "ES", Timeframe = "5 Minute", StartDate = source[0].Time, EndDate = source[^1].Time },
                bars);

            // Indicator values become features with an "indicator." prefix, and the dotted suffix
            // is kept intact.
            Assert.Equal(source[30].Close * 2, dataset.Rows[30].Features["indicator.Twice"], 9);
            Assert.Equal(bars[59].Indicators["Twice.above_200"], dataset.Rows[59].Features["indicator.Twice.above_200"]);
        }

        [Fact]
        public void BuildFeatureRows_ComputesBarFeaturesSfgLevelsGapsAndFutureReturns()
        {
            // 120 bars: rows 0–77 are day one and rows 78–119 are day two.
            var bars = MakeBars(120);
            // Day two (row 78) opens above day one's high: a gap beyond the prior range.
            var dayOneHigh = bars.Take(78).Max(bar => bar.High);
            // bars[78] is the first bar of day two.
            bars[78].Open = dayOneHigh + 1;
            // High is raised too, so the edited bar's range still contains its new open.
            bars[78].High = Math.Max(bars[78].High, bars[78].Open);

            // Horizons 5, 10 and 20 fill FutureReturn5Bars, FutureReturn10Bars and
            // FutureReturn20Bars.
            var rows = new ResearchFeatureBuilder().BuildFeatureRows(bars, new[] { 5, 10, 20 });

            Assert.Equal(120, rows.Count);
            // True range is the bar's own range widened to the previous close. The first bar has
            // no previous close and uses High − Low alone.
            var trueRanges = bars.Select((bar, i) => i == 0
                ? bar.High - bar.Low
                : Math.Max(bar.High - bar.Low, Math.Max(Math.Abs(bar.High - bars[i - 1].Close), Math.Abs(bar.Low - bars[i - 1].Close)))).ToList();
            // Before 14 bars exist, atr14 averages the bars available: row 3 averages the first
            // four true ranges.
            Assert.Equal(trueRanges.Take(4).Average(), rows[3].Features["atr14"], 12);
            // From then on it is a plain 14-bar mean ending at the current bar, here rows 27
            // through 40.
            Assert.Equal(trueRanges.Skip(27).Take(14).Average(), rows[40].Features["atr14"], 12);
            Assert.Equal(bars[40].High - bars[40].Low, rows[40].Features["range_size"], 12);
            Assert.Equal(Math.Abs(bars[40].Close - bars[40].Open) / (bars[40].High - bars[40].Low), rows[40].Features["body_ratio"], 12);
            // The volume average spans rows 21–40, so the current bar's volume is part of its own
            // baseline.
            Assert.Equal(bars[40].Volume / bars.Skip(21).Take(20).Average(bar => bar.Volume), rows[40].Features["volume_ratio20"], 12);

            // Future return is (close[i+h] − close[i]) / close[i]. For row 10 the 20-bar horizon
            // looks ahead to row 30.
            Assert.Equal((bars[15].Close - bars[10].Close) / bars[10].Close, rows[10].FutureReturn5Bars!.Value, 12);
            Assert.Equal((bars[30].Close - bars[10].Close) / bars[10].Close, rows[10].FutureReturn20Bars!.Value, 12);
            // A label is null once i + h passes the last index. 115 + 5 = 120 and 110 + 10 = 120
            // are out of range, while 109 + 10 = 119 is the last bar.
            Assert.Null(rows[115].FutureReturn5Bars);
            Assert.Null(rows[110].FutureReturn10Bars);
            Assert.NotNull(rows[109].FutureReturn10Bars);

            // Rolling SFG: 20-bar volume-weighted close, band of 0.0618 x the window's range.
            var window = bars.Skip(31).Take(20).ToList();
            // Volume weights are floored at 1, so a zero-volume bar still counts in the VWAP.
            var vwap = window.Sum(bar => bar.Close * Math.Max(1, bar.Volume)) / window.Sum(bar => Math.Max(1, bar.Volume));
            var band = (window.Max(bar => bar.High) - window.Min(bar => bar.Low)) / 10.0 * 0.618;
            var close = bars[50].Close;
            // The SFG level is the VWAP unless the close lies outside the band; then it is clamped
            // to the band edge on that side.
            var expectedSfg = close > vwap + band ? vwap + band : close < vwap - band ? vwap - band : vwap;
            Assert.Equal(vwap, rows[50].Features["rsfg_vwap"], 9);
            Assert.Equal(expectedSfg, rows[50].Features["rsfg"], 9);
            // distance_from_rsfg divides by the close, unlike distance_from_vwap, which divides by
            // the VWAP.
            Assert.Equal((close - expectedSfg) / close, rows[50].Features["distance_from_rsfg"], 9);

            // Row 77 is still day one, which has no prior day and therefore no gap.
            Assert.Equal(0d, rows[77].Features["gap_type"]);
            // An opening gap above the prior day's range is type 2, with a bias of 100.
            Assert.Equal(2d, rows[78].Features["gap_type"]);
            Assert.Equal(100d, rows[78].Features["gap_bias"]);
            // Row 119 is still day two, so the day's gap classification holds on every bar of the
            // session, not only on the opening bar.
            Assert.Equal(2d, rows[119].Features["gap_type"]);
        }

        [Fact]
        public void BuildFeatureRows_LabelsTripleBarrierOutcomesWithinTheLookahead()
        {
            var time = new DateTime(2024, 1, 2, 15, 0, 0, DateTimeKind.Utc);
            var bars = new List<ResearchBar>();
            // Each bar is stamped 5 minutes after the previous one, using the list count. It opens
            // at its own close, so only High and Low decide barrier hits.
            void Add(double high, double low, double close) =>
                bars.Add(new ResearchBar { Time = time.AddMinutes(5 * bars.Count), Symbol = "ES", Timeframe = "5 Minute", Open = close, High = high, Low = low, Close = close, Volume = 100 });
            Add(100.05, 99.95, 100);
            Add(100.1, 99.9, 100.05);
            Add(100.2, 99.92, 100.1);
            Add(100.4, 99.95, 100.35); // +0.3% target reached three bars ahead; the 0.3% stop never is
            Add(100.3, 100.1, 100.2);
            Add(99.6, 99.5, 99.55);    // the short target (-0.3%) comes later than the short stop
            for (var i = 0; i < 8; i++)
                Add(99.8, 99.6, 99.7);

            // Lookahead is 10 bars; target and stop are both 0.003, as fractions of the entry
            // close.
            var rows = new ResearchFeatureBuilder().BuildFeatureRows(
                bars,
                new[] { 5 },
                null,
                new ResearchTargetLabelSettings { LookaheadBars = 10, ProfitTargetPercent = 0.003, StopLossPercent = 0.003 });

            // From row 0 (entry 100) the long target is 100.3 and the long stop 99.7. Bar 3's high
            // of 100.4 reaches the target before bar 5's low of 99.5 reaches the stop. The short
            // side has target 99.7 and stop 100.3, so bar 3 stops it out first.
            var first = rows[0];
            Assert.True(first.LongTargetBeforeStop10Bars);
            Assert.False(first.ShortTargetBeforeStop10Bars);
            // Label 1 marks that the long barrier came first; 3 is the number of bars from entry
            // to that event.
            Assert.Equal(1, first.TripleBarrierLabel10Bars);
            Assert.Equal(3, first.TripleBarrierBarsToEvent10Bars);
            // MFE and MAE use the extreme high and low over the lookahead: 100.4 at bar 3 and 99.5
            // at bar 5.
            Assert.Equal((100.4 - 100) / 100, first.FutureMfe10Bars!.Value, 12);
            Assert.Equal((99.5 - 100) / 100, first.FutureMae10Bars!.Value, 12);
            // The label is also written into Features, so scanners can read it like any other
            // column.
            Assert.Equal(1d, first.Features["label_triple_barrier_10_bars"]);
            Assert.False(first.FutureMoveWasGreen); // five bars on, 99.55 is below 100

            // From row 4 (close 100.2): the short target 99.8994 is hit one bar later, no stop.
            Assert.Equal(-1, rows[4].TripleBarrierLabel10Bars);
            Assert.Equal(1, rows[4].TripleBarrierBarsToEvent10Bars);
            // The last row has nothing ahead of it.
            Assert.Null(rows[^1].TripleBarrierLabel10Bars);
            Assert.Null(rows[^1].FutureMoveWasGreen);
        }

        [Fact]
        public void BuildFeatureRows_WithNoBars_GivesNoRows_AndCopiesPrebuiltAndIndicatorValues()
        {
            // Empty input with null horizons returns an empty list rather than throwing.
            Assert.Empty(new ResearchFeatureBuilder().BuildFeatureRows(new List<ResearchBar>(), null));

            var bars = MakeBars(5);
            // Values supplied on the bar itself: a ready-made feature, two indicator values (one
            // NaN) and a VWAP in Metadata.
            bars[2].Features["my_signal"] = 1.5;
            bars[2].Indicators["RSI"] = 61;
            bars[2].Indicators["Broken"] = double.NaN;
            bars[2].Metadata["vwap"] = 50.0;

            // No horizons are requested, so no future returns are filled, as the null at row 0
            // confirms.
            var rows = new ResearchFeatureBuilder().BuildFeatureRows(bars, Array.Empty<int>());

            // Prebuilt features pass through under their own names. Indicator values gain the
            // "indicator." prefix, and NaN ones are left out.
            Assert.Equal(1.5, rows[2].Features["my_signal"]);
            Assert.Equal(61, rows[2].Features["indicator.RSI"]);
            Assert.False(rows[2].Features.ContainsKey("indicator.Broken"));
            // With a VWAP of 50, distance_from_vwap is (close − 50) / 50. Rows without a VWAP in
            // Metadata get no such feature at all.
            Assert.Equal((bars[2].Close - 50) / 50, rows[2].Features["distance_from_vwap"], 12);
            Assert.False(rows[1].Features.ContainsKey("distance_from_vwap"));
            Assert.Null(rows[0].FutureReturn5Bars);
        }

        [Fact]
        public void BuildFeatureRows_AnOvernightOpeningRange_IsReadyAfterItsEnd_AndGivesTheBreakout()
        {
            // Hourly bars from 22:00 UTC, so the six bars run 22:00, 23:00, 00:00, 01:00, 02:00
            // and 03:00.
            var time = new DateTime(2024, 1, 2, 22, 0, 0, DateTimeKind.Utc);
            var bars = new List<ResearchBar>();
            // Every bar has Low 99 and High of at least 101. Only the 03:00 bar, closing at 102,
            // gets a high of 102.
            foreach (var close in new[] { 100, 100.5, 99.5, 100, 100, 102 })
                bars.Add(new ResearchBar { Time = time.AddHours(bars.Count), Symbol = "ES", Timeframe = "60 Minute", Open = 100, High = Math.Max(101, close), Low = 99, Close = close, Volume = 100 });

            // 22:00 to 02:00 UTC: the range crosses midnight, the 03:00 bar closes above it.
            var rows = new ResearchFeatureBuilder().BuildFeatureRows(
                bars, new[] { 1 }, new ResearchOpeningRangeSettings { Start = new TimeSpan(22, 0, 0), End = new TimeSpan(2, 0, 0), TimeZone = "UTC" });

            // The range is ready at the 03:00 row because its end has passed, even though the
            // window began on the previous calendar day.
            Assert.Equal((1d, 101d, 99d), (rows[5].Features["opening_range_ready"], rows[5].Features["opening_range_high"], rows[5].Features["opening_range_low"]));
            Assert.Equal(1d, rows[5].Features["opening_range_breakout_up"]);
        }

        // ------------------------------------------------------------------ pattern scans

        internal static ResearchDataset ScanDataset()
        {
            // 71 rows, five minutes apart from 15:00, all on one day.
            var time = new DateTime(2024, 1, 2, 15, 0, 0, DateTimeKind.Utc);
            var rows = new List<ResearchFeatureRow>();
            // 30 compression breakouts: 20 wins of 1%, then 10 losses of 0.5%.
            for (var i = 0; i < 30; i++)
                rows.Add(Row(time.AddMinutes(5 * rows.Count), i < 20 ? 0.01 : -0.005, ("compression_flag", 1), ("breakout_flag", 1)));
            // 26 high-ATR reversals that win 0.01% each: positive before costs, negative after.
            for (var i = 0; i < 26; i++)
                rows.Add(Row(time.AddMinutes(5 * rows.Count), 0.0001, ("range_to_atr", 2), ("upper_wick_ratio", 0.5)));
            // 15 volume spikes: below the sample minimum.
            for (var i = 0; i < 15; i++)
                rows.Add(Row(time.AddMinutes(5 * rows.Count), 0.02, ("volume_ratio20", 2), ("trend_direction3", 1)));
            return Dataset(rows);
        }

        [Fact]
        public void ScanPatterns_RatesEachPatternOnFutureReturnsWithCostsAndRiskProfile()
        {
            // The pattern list repeats compression_breakout with spaces and different case. The
            // result holds it once, so names are trimmed and compared without regard to case.
            var candidates = new ResearchPatternScanner().Scan(
                ScanDataset(),
                new[] { "compression_breakout", " Compression_Breakout ", "high_atr_reversal", "volume_spike_continuation" },
                minSampleSize: 20);

            // volume_spike_continuation has only 15 rows against a minimum of 20 and drops out.
            // The reversal is listed first although its EdgeScore (37.7) is below the breakout's
            // (about 66.3), so the order is not by EdgeScore alone.
            Assert.Equal(new[] { "high_atr_reversal", "compression_breakout" }, candidates.Select(c => c.PatternName));

            var breakout = candidates[1];
            Assert.Equal(30, breakout.SampleSize);
            // 20 wins out of 30. Average return is (20 × 0.01 − 10 × 0.005) / 30 = 0.15 / 30 =
            // 0.005, and the profit factor is 0.2 / 0.05 = 4.
            Assert.Equal(20d / 30, breakout.WinRate, 12);
            Assert.Equal(0.005, breakout.AverageReturn, 12);
            Assert.Equal(4d, breakout.ProfitFactor, 9);
            // The wins come first, then ten losses of 0.005 in a row, so the deepest fall from the
            // running peak is 0.05.
            Assert.Equal(0.05, breakout.MaxDrawdown, 12);
            Assert.Equal(20d / 30 * 35 + 35 + 5 + 3, breakout.EdgeScore, 9);
            // The 0.15 total return, less a default round-trip cost of 0.0002 on each of 30
            // trades, leaves 0.144.
            Assert.Equal(0.15 - 30 * 0.0002, breakout.CostMetrics.RealCostNetReturn, 12);
            // The 30 trades all fall on one day, but 3 per day matches the ten-day
            // StartDate–EndDate span set by Dataset.
            Assert.Equal(3d, breakout.CostMetrics.TradesPerDay, 12);
            Assert.Equal("Tradable after costs", breakout.CostMetrics.EdgeQuality);
            // 30 clears the minimum of 20 but still draws the low-sample warning, which is also
            // copied into Conditions under "Cost warnings".
            Assert.Equal(new[] { "Low sample size" }, breakout.CostMetrics.Warnings);
            // 0.00625 is 1.25 × the 0.005 average loss. 0.25 / 30 is the mean absolute return, (20
            // × 0.01 + 10 × 0.005) / 30.
            Assert.Equal(0.00625, breakout.RiskProfile.RecommendedStopPercent, 12);
            Assert.Equal(0.25 / 30, breakout.RiskProfile.RecommendedTargetPercent, 12);
            Assert.Equal(10, breakout.RiskProfile.RecommendedHoldBars);
            // The pattern's defining conditions are carried as flags on the candidate.
            Assert.Equal(true, breakout.Conditions["compression_flag"]);
            Assert.Equal("Low sample size", breakout.Conditions["Cost warnings"]);

            var reversal = candidates[0];
            // 26 wins and no losses give a win rate of 1, and the profit factor is reported as 999
            // instead of a division by zero.
            Assert.Equal(1d, reversal.WinRate);
            Assert.Equal(999d, reversal.ProfitFactor);
            // Before costs the return is 26 × 0.0001 = 0.0026. After 0.0002 per trade it is
            // −0.0026, so the edge exists only before costs.
            Assert.Equal("Predictive only - fails costs", reversal.CostMetrics.EdgeQuality);
            Assert.Contains("Edge exists before costs but fails after commission/slippage", reversal.CostMetrics.Warnings);
            Assert.Equal(35 + 35 + 0.1 + 2.6 - 25 - 10, reversal.EdgeScore, 9);
        }

        [Fact]
        public void ScanPatterns_CostModelAndSampleMinimumChangeTheResult()
        {
            var dataset = ScanDataset();
            // Slippage of 0.003 per side is 0.006 per round trip. Commission of 50 per side on
            // 100000 capital is 100 / 100000 = 0.001. Together they make 0.007.
            var costly = new ResearchCostModel { SlippagePerSidePercent = 0.003, CommissionPerSide = 50, StartingCapital = 100000 };

            var candidates = new ResearchPatternScanner().Scan(dataset, new[] { "compression_breakout" }, 20, costly);

            var metrics = candidates.Single().CostMetrics;
            Assert.Equal(0.006 + 0.001, costly.RoundTripCostPercent, 12);
            // 0.15 − 30 × 0.007 = −0.06, so the breakout now fails costs. Commission alone drags
            // 30 × 0.001 = 0.03.
            Assert.Equal(0.15 - 30 * 0.007, metrics.RealCostNetReturn, 12);
            Assert.Equal(30 * 0.001, metrics.CommissionDrag, 12);
            Assert.Equal("Predictive only - fails costs", metrics.EdgeQuality);

            // The 15 volume-spike rows pass a minimum of 15 and fail a minimum of 16, so the
            // minimum is inclusive.
            Assert.Single(new ResearchPatternScanner().Scan(dataset, new[] { "volume_spike_continuation" }, 15));
            Assert.Empty(new ResearchPatternScanner().Scan(dataset, new[] { "volume_spike_continuation" }, 16));
            // Unknown and blank pattern names are ignored rather than rejected.
            Assert.Empty(new ResearchPatternScanner().Scan(dataset, new[] { "no_such_pattern", " " }, 1));
            // A null dataset throws.
            Assert.Throws<ArgumentNullException>(() => new ResearchPatternScanner().Scan(null!));
        }

        [Fact]
        public void AnalyzeCandidate_GradesTheCandidateSampleAndWritesCostStats()
        {
            // Two rows with no returns; only their closes matter for the baseline.
            var dataset = Dataset(new List<ResearchFeatureRow>
            {
                Row(new DateTime(2024, 1, 1), null) , Row(new DateTime(2024, 1, 11), null)
            });
            // Closes of 100 then 200 give a buy-and-hold return of (200 − 100) / 100 = 1.0.
            dataset.Rows[0].Close = 100;
            dataset.Rows[1].Close = 200;

            // The candidate estimate is 60 trades at 0.01, less 0.0002 cost each: 60 × 0.0098 =
            // 0.588. That is 0.412 below buy-and-hold, so the candidate is tradable after costs
            // but flagged as underperforming.
            var metrics = ResearchCostAnalyzer.AnalyzeCandidate(dataset, new PatternCandidate { AverageReturn = 0.01, SampleSize = 60 });
            Assert.Equal("Candidate sample estimate", metrics.CostBasis);
            Assert.Equal(1.0, metrics.BuyAndHoldReturn, 12);
            Assert.Equal(60 * 0.0098 - 1.0, metrics.VsBuyAndHold, 9);
            Assert.Equal("Tradable after costs", metrics.EdgeQuality);
            Assert.Equal(new[] { "Underperforms buy-and-hold baseline" }, metrics.Warnings);

            var stats = new Dictionary<string, object?>();
            // AddStats writes each metric under the given prefix, and the warnings list is stored
            // as one string.
            ResearchCostAnalyzer.AddStats(stats, metrics, "cost");
            Assert.Equal("Tradable after costs", stats["cost.edgeQuality"]);
            Assert.Equal("Underperforms buy-and-hold baseline", stats["cost.warnings"]);

            // A null candidate, or a return list holding only NaN, each give a named state instead
            // of metrics. NaN returns are not counted as samples.
            Assert.Equal("No candidate", ResearchCostAnalyzer.AnalyzeCandidate(dataset, null).EdgeQuality);
            Assert.Equal("No samples", ResearchCostAnalyzer.Analyze(dataset, new[] { double.NaN }).EdgeQuality);
        }

        [Fact]
        public void WalkForward_SumsContiguousFoldsAndGradesTheirStability()
        {
            // Twenty returns of 0.01 followed by three of −0.02, with an argument of 5.
            var mixed = ResearchWalkForwardAnalyzer.Analyze(Enumerable.Repeat(0.01, 20).Concat(Enumerable.Repeat(-0.02, 3)), 5);
            Assert.Equal(6, mixed.FoldCount);
            Assert.Equal(5, mixed.PassingFolds);
            // The asserted sums fit five folds of four 0.01 returns (0.04 each) and a last fold of
            // the three −0.02 returns (−0.06). Five of six folds pass, hence the mixed result.
            Assert.Equal(0.04, mixed.BestFoldReturn, 12);
            Assert.Equal(-0.06, mixed.WorstFoldReturn, 12);
            // 2.5 matches (0.04 − (−0.06)) / 0.04, the spread between the best and worst folds
            // divided by the best.
            Assert.Equal(2.5, mixed.Degradation, 9);
            Assert.Equal("Mixed return stability", mixed.Result);

            // Twelve returns are enough to grade and nine are not. All-positive folds pass, and
            // all-negative folds fail.
            Assert.Equal("Return stability passed", ResearchWalkForwardAnalyzer.Analyze(Enumerable.Repeat(0.01, 12)).Result);
            Assert.Equal("Return stability failed", ResearchWalkForwardAnalyzer.Analyze(Enumerable.Repeat(-0.01, 12)).Result);
            Assert.Equal("Not enough samples", ResearchWalkForwardAnalyzer.Analyze(Enumerable.Repeat(0.01, 9)).Result);

            var stats = new Dictionary<string, object>();
            // The same result is written under both walkForward.* and returnStability.* keys.
            ResearchWalkForwardAnalyzer.AddStats(stats, mixed);
            Assert.Equal("Mixed return stability", stats["walkForward.result"]);
            Assert.Equal(6, stats["returnStability.foldCount"]);
        }

        private static ResearchDataset WalkForwardDataset(int count, Func<int, double> patternReturn)
        {
            var time = new DateTime(2024, 1, 2, 15, 0, 0, DateTimeKind.Utc);
            var rows = new List<ResearchFeatureRow>();
            for (var i = 0; i < count; i++)
            {
                rows.Add(i % 2 == 0
                    ? Row(time.AddMinutes(5 * i), patternReturn(i), ("compression_flag", 1), ("breakout_flag", 1))
                    : Row(time.AddMinutes(5 * i), -0.01, ("body_ratio", 0.9)));
            }

            // Rows arrive out of order: the analyzer sorts them by time before splitting.
            rows.Reverse();
            return Dataset(rows);
        }

        [Fact]
        public void TrueWalkForward_SelectsOnTrainRowsAndScoresOnLaterTestBlocks()
        {
            // 140 rows with an argument of 20.
            var steady = ResearchTrueWalkForwardAnalyzer.Analyze(WalkForwardDataset(140, _ => 0.01), 20);

            Assert.True(steady.IsAvailable);
            // The first window trains on 40 rows and tests the next 20. Since 40 + 5 × 20 = 140,
            // five windows cover the data. Each 20-row test block holds 10 pattern rows, the even
            // ones.
            Assert.Equal(5, steady.WindowCount);
            Assert.Equal(5, steady.PassingWindows);
            Assert.Equal("compression_breakout", steady.SelectedPatterns);
            Assert.Equal(1d, steady.Efficiency, 12);
            Assert.Equal("True walk-forward passed", steady.Result);
            var firstWindow = steady.Windows[0];
            Assert.Equal((40, 20, 10), (firstWindow.TrainRows, firstWindow.TestRows, firstWindow.TestSampleSize));
            // Training ends before testing starts, so no window scores on rows it selected from.
            Assert.True(firstWindow.TrainEnd < firstWindow.TestStart);

            // The pattern stops working from row 80 on: later test blocks lose.
            var decaying = ResearchTrueWalkForwardAnalyzer.Analyze(WalkForwardDataset(140, i => i < 80 ? 0.01 : -0.01), 20);
            // The index i in WalkForwardDataset is time order before the reverse. Test blocks
            // covering rows 40–59 and 60–79 still earn 0.01, while the three blocks from row 80
            // onward lose, leaving 2 of 5 passing.
            Assert.Equal(2, decaying.PassingWindows);
            Assert.Equal("True walk-forward failed", decaying.Result);

            // pmg_bull was never chosen by any training window.
            var candidates = new List<PatternCandidate> { new() { PatternName = "compression_breakout" }, new() { PatternName = "pmg_bull" } };
            ResearchTrueWalkForwardAnalyzer.ApplyCandidateDiagnostics(candidates, steady);
            Assert.Equal("5/5 windows passed", candidates[0].Conditions["True walk-forward"]);
            Assert.Equal("Not selected by train windows", candidates[1].Conditions["True walk-forward"]);

            var stats = new Dictionary<string, object>();
            ResearchTrueWalkForwardAnalyzer.AddStats(stats, steady);
            // AddStats stores the windows as a collection with one entry per window.
            Assert.Equal(5, ((System.Collections.ICollection)stats["trueWalkForward.windows"]).Count);

            // 50 rows are too few for even one train-and-test window.
            var tooShort = ResearchTrueWalkForwardAnalyzer.Analyze(WalkForwardDataset(50, _ => 0.01), 20);
            Assert.False(tooShort.IsAvailable);
            Assert.Equal("Not enough rows for true walk-forward", tooShort.Result);
        }

        // ------------------------------------------------------------------ market scan

        internal static ResearchDataset MarketDataset(string symbol, bool breakout)
        {
            // Thirty flat bars at 100, with range 99.5–100.5 and volume 1000. With breakout set,
            // the last two closes become 100.5 and 103 and the last volume becomes 3000.
            var time = new DateTime(2024, 1, 2, 15, 0, 0, DateTimeKind.Utc);
            var rows = new List<ResearchFeatureRow>();
            for (var i = 0; i < 30; i++)
            {
                var close = breakout && i == 29 ? 103.0 : breakout && i == 28 ? 100.5 : 100.0;
                rows.Add(new ResearchFeatureRow
                {
                    Time = time.AddMinutes(5 * i),
                    Symbol = symbol,
                    Timeframe = "5 Minute",
                    Open = 100,
                    High = Math.Max(close, 100.5),
                    Low = 99.5,
                    Close = close,
                    Volume = breakout && i == 29 ? 3000 : 1000
                });
            }

            // No StartDate or EndDate is set here, unlike in Dataset.
            return new ResearchDataset { Name = symbol + " 5m", Symbol = symbol, Timeframe = "5 Minute", Rows = rows };
        }

        [Fact]
        public void MarketScan_RanksDatasetsByConfidenceAndFiltersBySymbol()
        {
            var datasets = new[] { MarketDataset("NQ", breakout: false), MarketDataset("ES", breakout: true) };

            var results = new ResearchMarketScanner().Scan(datasets);

            // ES, the breakout, ranks above the flat NQ series.
            Assert.Equal(new[] { "ES", "NQ" }, results.Select(result => result.Symbol));
            var es = results[0];
            Assert.Equal("BreakoutUp", es.Direction);
            // Support and resistance are the low and high of the flat bars, 99.5 and 100.5.
            Assert.Equal((99.5, 100.5), (es.Support, es.Resistance));
            // 3 = 3000 / 1000, so the last bar is compared against the earlier bars' volume. An
            // average over all 30 bars would give about 2.81.
            Assert.Equal(3d, es.VolumeRatio, 12);
            // Price change compares the last close with the one before: (103 − 100.5) / 100.5 ×
            // 100 ≈ 2.49%.
            Assert.Equal((103 - 100.5) / 100.5 * 100, es.PriceChangePercent, 9);
            // The score adds 25, 30 and 20 to twice the percent change, giving about 79.98. The
            // flat NQ series keeps only the base 25.
            Assert.Equal(25 + 30 + 20 + (103 - 100.5) / 100.5 * 100 * 2, es.ConfidenceScore, 9);
            Assert.Contains("Volume expansion 3.00x", es.Reasons);
            Assert.Equal("Range", results[1].Direction);
            Assert.Equal(25d, results[1].ConfidenceScore);

            var request = new ResearchMarketScanRequest { Symbols = new List<string> { " nq ", "" }, MaxResults = 0 };
            var filtered = new ResearchMarketScanner().Scan(datasets, request);
            Assert.Equal("NQ", filtered.Single().Symbol);
            // The request is changed in place: symbols are trimmed, lowercased and stripped of
            // blanks, and a MaxResults of 0 becomes 20. Matching "nq" against "NQ" ignores case.
            Assert.Equal(new[] { "nq" }, request.Symbols);
            Assert.Equal(20, request.MaxResults);

            // With no symbol filter both datasets qualify, and MaxResults of 1 keeps only one.
            Assert.Single(new ResearchMarketScanner().Scan(datasets, new ResearchMarketScanRequest { MaxResults = 1 }));
        }

        // ------------------------------------------------------------------ jobs and reports

        [Fact]
        public void JobManager_StoresJobsThroughTheirLifecycle()
        {
            var manager = new ResearchJobManager(_storage);

            // The parameter is an int here but reads back as a long (20L), because Newtonsoft
            // turns JSON integers into Int64 when the target type is object.
            var job = manager.CreateJob("Scan ES", Guid.NewGuid(), ResearchJobType.ScanPatterns.ToString(),
                new Dictionary<string, object> { ["minSampleSize"] = 20 }, "ES", "5 Minute", "Jan", "Sim");
            // Creating the job is enough to write it to disk as Pending.
            Assert.Equal(ResearchJobStatus.Pending, _storage.GetJobs().Single().Status);

            job.ProgressPercent = 40;
            // MarkRunning replaces the caller's 40 with 5.
            manager.MarkRunning(job, "Scanning");
            var running = _storage.GetJobs().Single();
            Assert.Equal((ResearchJobStatus.Running, 5d, "Scanning"), (running.Status, running.ProgressPercent, running.StatusMessage));
            Assert.False(running.IsIndeterminateProgress);

            // Completing sets progress to 100 and stamps CompletedAt. Name and parameters survive
            // the round trip through disk.
            manager.MarkCompleted(job);
            var completed = _storage.GetJobs().Single();
            Assert.Equal((ResearchJobStatus.Completed, 100d), (completed.Status, completed.ProgressPercent));
            Assert.NotNull(completed.CompletedAt);
            Assert.Equal("Scan ES", completed.Name);
            Assert.Equal(20L, completed.Parameters["minSampleSize"]);

            var failing = manager.CreateJob("Build", Guid.Empty, ResearchJobType.BuildDataset.ToString());
            failing.ProgressPercent = 30;
            // Failing keeps the progress already reached (30) and records the message.
            manager.MarkFailed(failing, "no bars");
            var failed = _storage.GetJobs().Single(item => item.Id == failing.Id);
            Assert.Equal((ResearchJobStatus.Failed, 30d, "no bars"), (failed.Status, failed.ProgressPercent, failed.StatusMessage));

            // A null job is ignored without throwing and changes nothing.
            manager.MarkCancelled(null);
            Assert.Equal(2, _storage.GetJobs().Count);
            // No stored job has the empty Guid, so the delete reports false.
            Assert.False(_storage.DeleteJob(Guid.Empty));
            Assert.True(_storage.DeleteJob(job.Id));
            // DeleteAllJobs returns the number of jobs removed, here the one job left.
            Assert.Equal(1, _storage.DeleteAllJobs());
            Assert.Empty(_storage.GetJobs());
        }

        [Fact]
        public void StoredJobStatusNumbers_KeepTheJobManagersMeaning()
        {
            var manager = new ResearchJobManager(_storage);
            // Jobs are written as JSON files in JobsPath with Status stored as a number; Completed
            // is stored as 2.
            var job = manager.CreateJob("Done", Guid.Empty, "ScanPatterns");
            manager.MarkCompleted(job);
            var file = Directory.GetFiles(_storage.JobsPath).Single();
            Assert.Contains("\"Status\":2", File.ReadAllText(file));

            // A job written with status numbers 0..4 reads back as Pending..Cancelled.
            foreach (var (number, status) in new[] { (0, ResearchJobStatus.Pending), (1, ResearchJobStatus.Running), (3, ResearchJobStatus.Failed), (4, ResearchJobStatus.Cancelled) })
            {
                // The doubled braces in the interpolated string produce literal braces. The
                // minimal object leaves every other field at its default.
                File.WriteAllText(file, $"{{\"Id\":\"{job.Id}\",\"Name\":\"Done\",\"Status\":{number}}}");
                // Each stored number must map back to the same status.
                Assert.Equal(status, _storage.GetJobs().Single().Status);
            }

            // A fresh job defaults to Pending, which is status 0.
            Assert.Equal(ResearchJobStatus.Pending, new ResearchJob().Status);
        }

        [Fact]
        public void CancelPlaceholders_CancelsOnlyPendingBacktestsThatAskForExecutionWithoutAnOwner()
        {
            var manager = new ResearchJobManager(_storage);
            ResearchJob Backtest(params (string Key, object Value)[] parameters)
            {
                // Each helper job is a pending "runbacktest" job created with the empty Guid and
                // the given parameters.
                var values = parameters.ToDictionary(pair => pair.Key, pair => pair.Value);
                return manager.CreateJob("Backtest", Guid.Empty, "runbacktest", values);
            }

            // Cancelled: it is pending, requiresExecution reads as true from "True", it has a
            // sourceJobId, and it has neither a reportId nor an executionOwner.
            var placeholder = Backtest(("requiresExecution", "True"), ("sourceJobId", Guid.NewGuid()));
            // Kept, because it already has a reportId.
            var withReport = Backtest(("requiresExecution", true), ("sourceJobId", "x"), ("reportId", "r"));
            // Kept, because it has an executionOwner.
            var owned = Backtest(("RequiresExecution", "true"), ("sourceJobId", "x"), ("executionOwner", "Rion"));
            // Kept, because "yes" does not read as true.
            var notAsked = Backtest(("requiresExecution", "yes"), ("sourceJobId", "x"));
            var running = Backtest(("requiresExecution", "true"), ("sourceJobId", "x"));
            // Kept once running, because only pending jobs qualify.
            manager.MarkRunning(running);

            // The return value counts only the jobs cancelled by this call.
            var cancelled = manager.CancelNonExecutableStrategyImprovementPlaceholders(_storage.GetJobs());

            Assert.Equal(1, cancelled);
            var jobs = _storage.GetJobs().ToDictionary(job => job.Id);
            Assert.Equal(ResearchJobStatus.Cancelled, jobs[placeholder.Id].Status);
            Assert.Equal(ResearchJobStatus.Pending, jobs[withReport.Id].Status);
            Assert.Equal(ResearchJobStatus.Pending, jobs[owned.Id].Status);
            Assert.Equal(ResearchJobStatus.Pending, jobs[notAsked.Id].Status);
            Assert.Equal(ResearchJobStatus.Running, jobs[running.Id].Status);
        }

        [Fact]
        public void SaveReport_WritesJsonAndMarkdownWithItsManifest_AndDeletesBoth()
        {
            var datasetId = Guid.NewGuid();
            var report = new ResearchReport
            {
                JobId = Guid.NewGuid(),
                Title = "Scan: ES/5m",
                Source = ResearchReportSource.LocalScanner,
                Summary = "Two candidates.",
                Candidates =
                {
                    new PatternCandidate { PatternName = "compression_breakout", SampleSize = 30, WinRate = 0.6, AverageReturn = 0.005, ProfitFactor = 4, MaxDrawdown = 0.05, EdgeScore = 66.3, CostMetrics = { EdgeQuality = "Tradable after costs", RealCostNetReturn = 0.144 } }
                },
                PredictionColumns = { new ResearchPredictionColumn { Name = "p_up", Source = "model", Target = "label_10" } },
                ModelArtifacts = { new ResearchModelArtifact { Name = "gbm", Kind = "onnx", Path = "models/gbm.onnx" } },
                ValidationComparisons =
                {
                    new ResearchValidationComparison
                    {
                        PythonTitle = "Py", CSharpTitle = "Cs", Verdict = "needs_engine_review",
                        Metrics = { new ResearchMetricComparisonEntry { Metric = "Sharpe", PythonValue = 1.5, CSharpValue = null, Status = "missing" } },
                        Warnings = { "Sharpe: missing" }
                    }
                },
                AuditReport = new StrategyAuditReport { Status = StrategyAuditStatus.Failed }
            };
            // These Stats entries supply the manifest's dataset id, symbol and timeframe.
            report.Stats["datasetId"] = datasetId.ToString();
            report.Stats["symbol"] = "ES";
            report.Stats["timeframe"] = "5 Minute";

            // Saves the report as JSON, with a Markdown file under the same base name.
            var path = _storage.SaveReport(report);

            // The file name is the report Id, an underscore, and the title with its slash turned
            // into an underscore.
            Assert.StartsWith(report.Id + "_Scan", Path.GetFileName(path));
            Assert.EndsWith(" ES_5m.json", path);
            var markdown = File.ReadAllText(Path.ChangeExtension(path, ".md"));
            Assert.Contains("# Scan: ES/5m", markdown);
            Assert.Contains("| compression_breakout | 30 |", markdown);
            // The null C# value prints as "missing" in every column that depends on it.
            Assert.Contains("| Sharpe | 1.5 | missing | missing | missing | missing |", markdown);
            Assert.Contains("- p_up (model) target: label_10", markdown);
            Assert.Contains("- gbm [onnx] models/gbm.onnx", markdown);

            // Read back, the manifest combines ids from the report; dataset id, symbol and
            // timeframe from Stats; the candidate count; and the names of the audit status and
            // source enums.
            var stored = _storage.GetReports().Single();
            Assert.Equal((report.Id, report.JobId, datasetId, "ES", "5 Minute", 1, "Failed", "LocalScanner"),
                (stored.RunManifest.ReportId, stored.RunManifest.JobId, stored.RunManifest.DatasetId, stored.RunManifest.Symbol,
                 stored.RunManifest.TimeFrame, stored.RunManifest.CandidateCount, stored.RunManifest.AuditStatus, stored.RunManifest.Source));
            Assert.Equal(1.5, stored.ValidationComparisons.Single().Metrics.Single().PythonValue);

            // Deleting removes both files. A second delete finds nothing and returns false.
            Assert.True(_storage.DeleteReport(report.Id));
            Assert.Empty(Directory.GetFiles(_storage.ReportsPath));
            Assert.False(_storage.DeleteReport(report.Id));
        }

        [Fact]
        public void PlainDatasets_AreListedLoadedExportedAndDeleted()
        {
            // The second feature name contains a comma, which exercises CSV quoting.
            var dataset = Dataset(new List<ResearchFeatureRow>
            {
                Row(new DateTime(2024, 1, 2, 15, 0, 0), 0.01, ("atr14", 1.25), ("note,with comma", 2)),
                Row(new DateTime(2024, 1, 2, 15, 5, 0), null, ("atr14", 0.1))
            });
            dataset.Rows[0].TripleBarrierLabel10Bars = 1;
            SavePlainDataset(dataset);

            // Plain JSON datasets are listed without reading their rows: RowCount is −1 and the
            // display text says rows load on demand. LoadDataset still reads every row.
            var summary = _storage.GetDatasetSummaries().Single();
            Assert.Equal((dataset.Id, "ES 5m", "ES", -1), (summary.Id, summary.Name, summary.Symbol, summary.RowCount));
            Assert.Equal("rows load on demand", summary.RowCountDisplay);
            Assert.Equal(2, _storage.LoadDataset(dataset.Id).Rows.Count);
            // An unknown id returns null rather than throwing.
            Assert.Null(_storage.LoadDataset(Guid.NewGuid()));

            var csvPath = _storage.ExportDatasetCsv(dataset);
            var lines = File.ReadAllLines(csvPath);
            Assert.Equal(3, lines.Length);
            // The header ends with the label columns, followed by the feature columns; the name
            // containing a comma is quoted.
            Assert.EndsWith("short_target_before_stop_10_bars,atr14,\"note,with comma\"", lines[0]);
            // Times use the round-trip "O" format, with no zone suffix because these row times
            // have unspecified kind. Empty fields are null labels, followed by 1 for the
            // triple-barrier label and then the features 1.25 and 2.
            Assert.StartsWith("2024-01-02T15:00:00.0000000,100,101,99,100,0,ES,5 Minute,,0.01,,,,,1,,,,1.25,2", lines[1]);
            // 0.1 is written with 17 significant digits, 0.10000000000000001, so the double reads
            // back exactly. The second row has no "note,with comma" value and ends in an empty
            // field.
            Assert.EndsWith(",0.10000000000000001,", lines[2]);
            var jsonPath = _storage.ExportDatasetJson(dataset);
            Assert.Equal(dataset.Id, JsonConvert.DeserializeObject<ResearchDataset>(File.ReadAllText(jsonPath))!.Id);

            // DeleteDataset also removes the exports written from the dataset, leaving both
            // folders empty.
            Assert.True(_storage.DeleteDataset(dataset.Id));
            Assert.Empty(Directory.GetFiles(_storage.DatasetsPath));
            Assert.Empty(Directory.GetFiles(_storage.ExportsPath));
            Assert.False(_storage.DeleteDataset(dataset.Id));
        }

        [Fact]
        public void PlainDatasets_WithANullDate_AreStillListed()
        {
            var dataset = Dataset(new List<ResearchFeatureRow> { Row(new DateTime(2024, 1, 2, 15, 0, 0), 0.01) });
            var path = SavePlainDataset(dataset);
            var json = JObject.Parse(File.ReadAllText(path));
            // Setting EndDate to JSON null checks that the summary reader accepts a missing date.
            json["EndDate"] = null;
            File.WriteAllText(path, json.ToString());

            Assert.Equal(dataset.Id, _storage.GetDatasetSummaries().Single().Id);
        }

        [Fact]
        public void SaveDataset_EncryptsWithDpapiOnWindows_StoresPlainJsonElsewhere()
        {
            var dataset = Dataset(new List<ResearchFeatureRow> { Row(new DateTime(2024, 1, 2), 0.01, ("atr14", 1)) });

            var path = _storage.SaveDataset(dataset);
            if (OperatingSystem.IsWindows())
            {
                Assert.EndsWith(ResearchLabStorage.EncryptedDatasetExtension, path);
                // On Windows the file starts with a fixed 6-character header, and the summary
                // counts its one row, unlike the −1 reported for plain files.
                Assert.StartsWith("HXRD1\n", File.ReadAllText(path)[..6]);
                Assert.Equal(1, _storage.GetDatasetSummaries().Single().RowCount);
            }
            else
            {
                Assert.Equal(dataset.Id, JsonConvert.DeserializeObject<ResearchDataset>(File.ReadAllText(path))!.Id);
                Assert.Equal(dataset.Id, _storage.GetDatasetSummaries().Single().Id);
            }

            // Whichever form was written, LoadDataset returns the row.
            Assert.Single(_storage.LoadDataset(dataset.Id).Rows);
        }
    }

    /// <summary>
    /// ResearchLabCommandBridge.Execute called as its host (Rion/MCP) calls it: a tool name and a
    /// dictionary of arguments. The Python tools reach the engine stand-in
    /// (stubs/PythonResearchEngineStandIn/research_engine.py) through GALTEVAN_RESEARCH_ENGINE, a
    /// process-wide setting, hence the collection.
    /// </summary>
    [Collection("ResearchEngineEnvironment")]
    public class ResearchLabCommandBridgeTests : IDisposable
    {
        private readonly string _folder;
        private readonly ResearchLabStorage _storage;
        private readonly ResearchLabCommandBridge _bridge;
        /// <summary>
        /// The values in force before the test. Dispose puts them back, so later tests see the
        /// process environment unchanged.
        /// </summary>
        private readonly string? _previousEngine;
        private readonly string? _previousPython;

        public ResearchLabCommandBridgeTests()
        {
            _folder = Path.Combine(Path.GetTempPath(), "GalteVanResearchBridgeTests", Guid.NewGuid().ToString("N"));
            _storage = new ResearchLabStorage(Path.Combine(_folder, "ResearchLab"));
            _previousEngine = Environment.GetEnvironmentVariable("GALTEVAN_RESEARCH_ENGINE");
            _previousPython = Environment.GetEnvironmentVariable("GALTEVAN_PYTHON");
            // Set before the bridge is constructed. Tests that change the variables afterwards
            // build a new bridge to pick them up.
            Environment.SetEnvironmentVariable("GALTEVAN_RESEARCH_ENGINE", StandInPath());
            // Passing null removes the variable, which leaves the bridge to find an interpreter on
            // its own.
            Environment.SetEnvironmentVariable("GALTEVAN_PYTHON", null);
            _bridge = new ResearchLabCommandBridge(_storage);
        }

        public void Dispose()
        {
            // Restoring null removes a variable that was absent before the test.
            Environment.SetEnvironmentVariable("GALTEVAN_RESEARCH_ENGINE", _previousEngine);
            Environment.SetEnvironmentVariable("GALTEVAN_PYTHON", _previousPython);
            try
            {
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }

        private static string StandInPath()
        {
            // Walks up from the test binaries' folder through each parent until the script turns
            // up, so the tests run from any output layout.
            for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            {
                var path = Path.Combine(folder.FullName, "stubs", "PythonResearchEngineStandIn", "research_engine.py");
                if (File.Exists(path))
                    return path;
            }

            // With no script anywhere above, construction fails, and every test in the class fails
            // with this message.
            throw new FileNotFoundException("The Python research engine stand-in was not found above " + AppContext.BaseDirectory);
        }

        private ResearchLabCommandResult Run(string tool, params (string Key, object Value)[] args)
            => _bridge.Execute(tool, args.ToDictionary(pair => pair.Key, pair => pair.Value));

        private static JToken Ok(ResearchLabCommandResult result)
        {
            // The bridge's error doubles as the assertion message. Data is turned into a JToken so
            // tests can index its properties by name.
            Assert.True(result.Success, result.Error);
            return JToken.FromObject(result.Data!);
        }

        private static void Refused(ResearchLabCommandResult result, string error)
        {
            Assert.False(result.Success);
            // Only a substring of the error has to match.
            Assert.Contains(error, result.Error);
        }

        private string SavePlainDataset(ResearchDataset dataset)
        {
            var path = Path.Combine(_storage.DatasetsPath, $"{dataset.Id}_{dataset.Name}.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(dataset));
            return path;
        }

        private string WriteJson(string name, object value)
        {
            // Creates the parent folder, so names such as "worker/input.json" work.
            var path = Path.Combine(_folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonConvert.SerializeObject(value));
            return path;
        }

        /// <summary>
        /// Closes 10,10,10,10,11,13,15,14,12,10,9,9: a 2/3-bar SMA cross goes long at 11 (bar 4)
        /// and flat at 12 (bar 8), one trade of +1/11.
        /// </summary>
        private ResearchDataset CrossDataset()
        {
            // Worked example at bar 4: fast (10 + 11) / 2 = 10.5 crosses above slow (10 + 10 + 11)
            // / 3 ≈ 10.33. At bar 8, fast (14 + 12) / 2 = 13 drops below slow (15 + 14 + 12) / 3 ≈
            // 13.67.
            var closes = new[] { 10d, 10, 10, 10, 11, 13, 15, 14, 12, 10, 9, 9 };
            var time = new DateTime(2024, 1, 2, 15, 0, 0, DateTimeKind.Utc);
            var rows = closes.Select((close, i) => new ResearchFeatureRow
            {
                Time = time.AddMinutes(5 * i), Symbol = "ES", Timeframe = "5 Minute",
                Open = close, High = close + 0.5, Low = close - 0.5, Close = close, Volume = 100,
                Features = { ["atr14"] = 1 }
            }).ToList();
            return new ResearchDataset { Name = "ES cross", Symbol = "ES", Timeframe = "5 Minute", StartDate = rows[0].Time, EndDate = rows[^1].Time, Rows = rows };
        }

        private string CrossConfig(ResearchDataset dataset, object? thresholds = null)
        {
            // The config points at a CSV export of the stored dataset, made through the bridge
            // itself, so the dataset must be saved first.
            var csvPath = Ok(Run("research.export_dataset", ("datasetId", dataset.Id.ToString())))["path"]!.ToString();
            // Zero slippage keeps the single trade at exactly +1/11. Without thresholds, the
            // default requires 10 trades, which one trade fails.
            return WriteJson("prescan.json", new
            {
                strategy = "sma_cross",
                parameters = new { fast = 2, slow = 3 },
                barsPath = csvPath,
                costs = new { slippagePerSidePct = 0 },
                thresholds = thresholds ?? new { minTrades = 10 }
            });
        }

        [Fact]
        public void StatusListAndReportTools_AnswerFromStorage()
        {
            var dataset = ResearchLabTests.ScanDataset();
            SavePlainDataset(dataset);
            // Numbers may arrive as strings, such as "20", which the bridge parses.
            var scan = Ok(Run("research.scan_patterns", ("datasetId", dataset.Id.ToString()), ("patterns", "compression_breakout"), ("minSampleSize", "20")));

            // The tool name is trimmed and matched without regard to case.
            var status = Ok(Run(" Research.Status "));
            // Counts are one dataset, the scan's job and its report.
            Assert.Equal((1, 1, 1), ((int)status["datasetCount"]!, (int)status["jobCount"]!, (int)status["reportCount"]!));
            Assert.Equal("Bridge local pattern scan - ES 5m", status["latestReport"]!["Title"]!.ToString());
            Assert.Equal((int)ResearchJobStatus.Completed, (int)status["latestJob"]!["Status"]!);

            var datasets = Ok(Run("research.list_datasets"));
            Assert.Equal(dataset.Id.ToString(), datasets.Single()["Id"]!.ToString());
            var reports = Ok(Run("research.list_reports"));
            // list_reports summarizes each report; this one holds the single requested pattern.
            Assert.Equal(1, (int)reports.Single()["candidateCount"]!);

            var report = Ok(Run("research.get_report", ("reportId", scan["reportId"]!.ToString())));
            Assert.Equal("compression_breakout", report["Candidates"]![0]!["PatternName"]!.ToString());
            // A missing id and an unknown id are refused with different messages.
            Refused(Run("research.get_report"), "reportId is required.");
            Refused(Run("research.get_report", ("reportId", Guid.NewGuid().ToString())), "Report not found");
        }

        [Fact]
        public void BuildDatasetFromBars_AsTheWorkerSendsIt_BuildsAndStoresTheDataset()
        {
            var bars = ResearchLabTests.MakeBars(120);
            // The payload the worker writes: a request, the bars, and an instruction to scan the
            // new dataset with a minimum sample of 5.
            var inputPath = WriteJson("worker/input.json", new ResearchDatasetBuildPayload
            {
                Request = new ResearchDatasetRequest { Name = "ES worker", Symbol = "ES", Timeframe = "5 Minute", StartDate = bars[0].Time, EndDate = bars[^1].Time },
                Bars = bars,
                RunLocalScan = true,
                MinSampleSize = 5
            });

            var result = Run("research.build_dataset_from_bars", ("inputPath", inputPath));

            // The build job records the bar count, read back as a long, and is named after the
            // request.
            var job = _storage.GetJobs().Single(item => item.JobType == "BuildDataset");
            Assert.Equal((120L, "ES worker"), ((long)job.Parameters["bars"]!, job.Name.Replace("Worker dataset build - ", "")));
            var data = Ok(result);
            Assert.Equal(120, (int)data["rowCount"]!);
            var stored = _storage.LoadDataset(Guid.Parse(data["datasetId"]!.ToString()));
            Assert.Equal(120, stored.Rows.Count);
            Assert.Equal(ResearchJobStatus.Completed, job.Status);
            // The local scan's report is stored as well, and its id is returned.
            Assert.NotNull(_storage.GetReports().Single(item => item.Id == Guid.Parse(data["scanReportId"]!.ToString())));
            // The input file is deleted once the build succeeds.
            Assert.False(File.Exists(inputPath));
        }

        /// <summary>
        /// Research > Run research tool... as the main window runs it: the program's storage, each
        /// tool's arguments as the name=value text typed into the prompt.
        /// </summary>
        [Fact]
        public void RunResearchTool_BuildsScansExportsAndPrescansADatasetFromABarsFile()
        {
            var bars = ResearchLabTests.MakeBars(120);
            var inputPath = WriteJson("bars.json", new ResearchDatasetBuildPayload
            {
                Request = new ResearchDatasetRequest { Name = "ES bars", Symbol = "ES", Timeframe = "5 Minute", StartDate = bars[0].Time, EndDate = bars[^1].Time },
                Bars = bars
            });
            // Without a storage argument, the bridge uses the program's own storage under the
            // Documents folder, as the export path assertion checks.
            var bridge = new ResearchLabCommandBridge();

            // Arguments are given as name=value text; a path is quoted so spaces in it survive.
            var datasetId = Ok(bridge.ExecuteToLog("research.build_dataset_from_bars", $"inputPath=\"{inputPath}\""))["datasetId"]!.ToString();
            var scan = Ok(bridge.ExecuteToLog("research.scan_patterns", $"datasetId={datasetId} minSampleSize=5"));
            var report = Ok(bridge.ExecuteToLog("research.get_report", $"reportId={scan["reportId"]}"));
            var export = Ok(bridge.ExecuteToLog("research.export_dataset", $"datasetId={datasetId}"));
            // Given no arguments, the prescan still reports the 120 ES bars built above.
            var prescan = Ok(bridge.ExecuteToLog("research.prescan_strategy", ""));

            // The top candidate's returns, in six folds, all positive; five train/test windows tried,
            // their picks too rare in the test blocks to score.
            Assert.Equal(("Return stability passed", 6), (report["Stats"]!["walkForward.result"]!.ToString(), (int)report["Stats"]!["walkForward.foldCount"]!));
            Assert.Equal((5, "Insufficient valid true walk-forward windows"), ((int)report["Stats"]!["trueWalkForward.attemptedWindowCount"]!, report["Stats"]!["trueWalkForward.result"]!.ToString()));
            // Exports land in the default storage's Exports folder.
            Assert.Equal(Path.Combine(TestHome.Documents, "GalteVan", "ResearchLab", "Exports"), Path.GetDirectoryName(export["path"]!.ToString()));
            var prescanReport = Ok(bridge.ExecuteToLog("research.get_report", $"reportId={prescan["reportId"]}"));
            Assert.Equal((120, "ES"), ((int)prescanReport["Stats"]!["bars"]!, prescanReport["Stats"]!["symbol"]!.ToString()));
        }

        [Fact]
        public void BuildDatasetFromBars_RefusesMissingOrUnusableInput()
        {
            // Each refusal happens before a job is created, as the final check shows.
            Refused(Run("research.build_dataset_from_bars"), "inputPath is required.");
            Refused(Run("research.build_dataset_from_bars", ("inputPath", Path.Combine(_folder, "none.json"))), "Worker input file was not found");
            var broken = Path.Combine(_folder, "broken.json");
            File.WriteAllText(broken, "{ not json");
            Refused(Run("research.build_dataset_from_bars", ("inputPath", broken)), "Could not read dataset build payload");
            // The payload has bars but no request.
            Refused(Run("research.build_dataset_from_bars", ("inputPath", WriteJson("norequest.json", new { Bars = ResearchLabTests.MakeBars(3) }))), "missing the request");
            // The payload has a request but no bars.
            Refused(Run("research.build_dataset_from_bars", ("inputPath", WriteJson("nobars.json", new { Request = new ResearchDatasetRequest() }))), "does not contain bars");
            Assert.Empty(_storage.GetJobs());
        }

        [Fact]
        public void ScanPatterns_OnAStoredDataset_SavesAReportAndCompletesTheJob()
        {
            var dataset = ResearchLabTests.ScanDataset();
            SavePlainDataset(dataset);

            // Pattern names may be separated by semicolons or commas, with spaces.
            // volume_spike_continuation still falls under the default minimum and is left out,
            // which gives 2.
            var scan = Ok(Run("research.scan_patterns", ("datasetId", dataset.Id.ToString()), ("patterns", "compression_breakout; high_atr_reversal,volume_spike_continuation")));

            Assert.Equal(2, (int)scan["candidateCount"]!);
            var report = _storage.GetReports().Single();
            Assert.Equal((ResearchReportSource.LocalScanner, dataset.Id), (report.Source, report.RunManifest.DatasetId));
            Assert.Equal(new[] { "high_atr_reversal", "compression_breakout" }, report.Candidates.Select(candidate => candidate.PatternName));
            var job = _storage.GetJobs().Single();
            // The created job takes the dataset's symbol and a name built from the dataset name.
            Assert.Equal((ResearchJobStatus.Completed, "ES", "Bridge local scan - ES 5m"), (job.Status, job.Instrument, job.Name));

            // A worker passes its own job: that job is used, no new one is made.
            var linked = Ok(Run("research.scan_patterns", ("datasetId", dataset.Id.ToString()), ("jobId", job.Id.ToString()), ("minSampleSize", 15)));
            Assert.Equal(job.Id.ToString(), linked["jobId"]!.ToString());
            // Every default pattern with 15 matching rows or more: the three the compression rows
            // match, the high-ATR reversals, and the volume spikes as continuations and pullbacks.
            Assert.Equal(6, (int)linked["candidateCount"]!);
            Assert.Single(_storage.GetJobs());

            Refused(Run("research.scan_patterns"), "datasetId is required.");
            // An unparsable id gets the same message as a missing one.
            Refused(Run("research.scan_patterns", ("datasetId", "not-a-guid")), "datasetId is required.");
            Refused(Run("research.scan_patterns", ("datasetId", Guid.NewGuid().ToString())), "Dataset not found");
        }

        [Fact]
        public void MarketScan_ScansTheStoredDatasets()
        {
            // Before any dataset is saved, the scan has nothing to work on and is refused.
            Refused(Run("research.market_scan"), "No saved Research Lab datasets were available for the market scan.");

            var es = ResearchLabTests.MarketDataset("ES", breakout: true);
            var nq = ResearchLabTests.MarketDataset("NQ", breakout: false);
            SavePlainDataset(es);
            SavePlainDataset(nq);

            // The lookback argument is stored in the report's Stats and reads back as a long.
            var all = Ok(Run("research.market_scan", ("lookback", 30)));
            Assert.Equal(2, (int)all["resultCount"]!);
            Assert.Equal(("ES", "BreakoutUp"), (all["strongest"]!["Symbol"]!.ToString(), all["strongest"]!["Direction"]!.ToString()));
            var report = _storage.GetReports().Single();
            Assert.Equal(("Market scanner - All markets", ResearchReportSource.MarketScanner), (report.Title, report.Source));
            // Each market result becomes a candidate named by direction, symbol and timeframe.
            Assert.Equal("BreakoutUp ES 5 Minute", report.Candidates[0].PatternName);
            Assert.Equal(30L, report.Stats["lookbackBars"]);

            // scan_market is accepted as well, and a lowercase symbol matches NQ.
            var one = Ok(Run("research.scan_market", ("symbol", "nq")));
            Assert.Equal(("NQ", 1), (one["strongest"]!["Symbol"]!.ToString(), (int)one["resultCount"]!));
            // A dataset id limits the scan to that one dataset.
            var byId = Ok(Run("research.market_scan", ("datasetId", es.Id.ToString())));
            Assert.Equal(1, (int)byId["resultCount"]!);
        }

        /// <summary>
        /// volumeSpikeRatio=2.5 typed into Research > Run research tool... on a de-DE machine reads as
        /// 2.5, as under the invariant culture: ES's 3x volume stays a spike. Values the tools read as
        /// text (a goal of 1.50, the symbol 0700) arrive as typed.
        /// </summary>
        [Fact]
        public void RunResearchTool_ReadsADecimalArgumentTheSameInEveryCultureAndTextAsTyped()
        {
            SavePlainDataset(ResearchLabTests.MarketDataset("ES", breakout: true));
            // The culture is saved here and restored in finally, so the switch cannot leak into
            // other tests on this thread.
            var culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                var invariant = Ok(_bridge.ExecuteToLog("research.market_scan", "volumeSpikeRatio=2.5"))["strongest"]!["ConfidenceScore"];
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                var german = Ok(_bridge.ExecuteToLog("research.market_scan", "volumeSpikeRatio=2.5"))["strongest"]!["ConfidenceScore"];
                // Under de-DE the period is not the decimal separator, so parsing with the current
                // culture would not give 2.5. Equal scores show the value was read the same way in
                // both cultures.
                Assert.Equal((double)invariant!, (double)german!);

                var workspace = Path.Combine(_folder, "session");
                // Both values look numeric yet must stay text: "1.50" keeps its trailing zero and
                // "0700" its leading zero.
                Ok(_bridge.ExecuteToLog("research.start_strategy_session", $"goal=1.50 symbol=0700 workspacePath=\"{workspace}\""));
                var state = JObject.Parse(File.ReadAllText(Path.Combine(workspace, "session.json")));
                Assert.Equal(("1.50", "0700"), (state["goal"]!.ToString(), state["metadata"]!["symbol"]!.ToString()));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ExportDataset_WritesCsvByDefaultOrJson()
        {
            var dataset = CrossDataset();
            SavePlainDataset(dataset);

            var csv = Ok(Run("research.export_dataset", ("datasetId", dataset.Id.ToString())));
            Assert.Equal("csv", csv["format"]!.ToString());
            // A header line plus 12 data rows.
            Assert.Equal(13, File.ReadAllLines(csv["path"]!.ToString()).Length);
            // The format name is matched without regard to case.
            var json = Ok(Run("research.export_dataset", ("datasetId", dataset.Id.ToString()), ("format", "JSON")));
            Assert.Equal(12, JsonConvert.DeserializeObject<ResearchDataset>(File.ReadAllText(json["path"]!.ToString()))!.Rows.Count);

            Refused(Run("research.export_dataset"), "datasetId is required.");
            Refused(Run("research.export_dataset", ("datasetId", Guid.NewGuid().ToString())), "Dataset not found");
        }

        [Fact]
        public void PythonPrescan_ThroughTheStandIn_ReportsWhatItComputedAndPromotes()
        {
            var dataset = CrossDataset();
            SavePlainDataset(dataset);
            var outputPath = Path.Combine(_folder, "out", "prescan.json");

            var prescan = Ok(Run("research.prescan_strategy", ("configPath", CrossConfig(dataset)), ("outputPath", outputPath)));

            // One trade against a minimum of 10 keeps the verdict short of promotion, and the
            // reason names the failed threshold.
            Assert.Equal(("needs_review", 1), (prescan["verdict"]!.ToString(), (int)prescan["candidateCount"]!));
            Assert.Equal("Profitable but failed: 1 trades < 10.", prescan["promotionReason"]!.ToString());
            Assert.True(File.Exists(outputPath));
            var report = _storage.GetReports().Single();
            Assert.Equal(ResearchReportSource.PythonPrescanner, report.Source);
            // The trade enters at 11 and exits at 12 with zero slippage, so total return is 1/11 =
            // 9.09%. 100000 held through it ends at 100000 × 12/11 ≈ 109090.91.
            Assert.Equal(100.0 / 11, Convert.ToDouble(report.Stats["totalReturnPct"]), 9);
            Assert.Equal(1L, report.Stats["trades"]);
            Assert.Equal(100000 * 12.0 / 11, Convert.ToDouble(report.Stats["finalEquity"]), 6);
            Assert.Equal(("ES", "5 Minute"), (report.RunManifest.Symbol, report.RunManifest.TimeFrame));
            // Config parameters become candidate conditions; fast 2 reads back as a long.
            Assert.Equal(("sma_cross", 2L), (report.Candidates[0].PatternName, report.Candidates[0].Conditions["fast"]));
            Assert.Equal(ResearchJobStatus.Completed, _storage.GetJobs().Single(job => job.JobType == "PythonPrescan").Status);

            // A prescan that did not pass is not promoted.
            var review = Ok(Run("research.promote_prescan_to_research_lab", ("reportId", report.Id.ToString())));
            Assert.Equal((false, "HumanReview"), ((bool)review["promoted"]!, review["nextStep"]!.ToString()));

            // Lowering the thresholds to one trade and a profit factor of 1 lets the same single
            // winning trade pass.
            var passing = Ok(Run("research.prescan_strategy", ("configPath", CrossConfig(dataset, new { minTrades = 1, minProfitFactor = 1.0 }))));
            Assert.Equal("promote_to_research_lab", passing["verdict"]!.ToString());
            var promoted = Ok(Run("research.promote_prescan_to_research_lab", ("reportId", passing["reportId"]!.ToString())));
            Assert.Equal((true, "ResearchLabReview"), ((bool)promoted["promoted"]!, promoted["nextStep"]!.ToString()));
            // Promotion records a completed StrategyImprovement job for the symbol and returns its
            // id.
            var handoff = _storage.GetJobs().Single(job => job.Id.ToString() == promoted["jobId"]!.ToString());
            Assert.Equal(("StrategyImprovement", ResearchJobStatus.Completed, "ES"), (handoff.JobType, handoff.Status, handoff.Instrument));

            Refused(Run("research.promote_prescan_to_research_lab"), "reportId is required.");
            Refused(Run("research.promote_prescan_to_research_lab", ("reportId", Guid.NewGuid().ToString())), "Report not found");
        }

        [Fact]
        public void PythonPrescan_RefusesAMissingConfig_AndReportsTheEnginesError()
        {
            // A missing config is refused before any job exists, so the Single below counts only
            // the next case.
            Refused(Run("research.prescan_strategy", ("configPath", Path.Combine(_folder, "none.json"))), "Python prescan config was not found: " + Path.Combine(_folder, "none.json"));

            var noBars = WriteJson("nobars.json", new { strategy = "sma_cross" });
            // A config naming no bars starts a PythonPrescan job, which ends Failed with no
            // report.
            Refused(Run("research.prescan_strategy", ("configPath", noBars)), "The prescan config gives no bars");
            var job = _storage.GetJobs().Single();
            Assert.Equal((ResearchJobStatus.Failed, "PythonPrescan"), (job.Status, job.JobType));
            Assert.Empty(_storage.GetReports());

            var unknown = WriteJson("unknown.json", new { strategy = "martingale", bars = new[] { new { time = "2024-01-02T15:00:00Z", open = 1, high = 1, low = 1, close = 1 } } });
            // The engine's own error for an unknown strategy is passed through.
            Refused(Run("research.prescan_strategy", ("configPath", unknown)), "Unknown strategy: martingale");
        }

        [Fact]
        public void ComparePythonAndCSharpReports_MatchesMetricsWithinTolerance()
        {
            var dataset = CrossDataset();
            SavePlainDataset(dataset);
            var pythonId = Ok(Run("research.prescan_strategy", ("configPath", CrossConfig(dataset))))["reportId"]!.ToString();
            var python = _storage.GetReports().Single(report => report.Id.ToString() == pythonId);

            // Builds a C# report whose six main metrics sit 0.05 above the Python values and whose
            // trade count is given. The default source lets it stand as the validator side.
            ResearchReport Validator(double trades, ResearchReportSource source = ResearchReportSource.Rion)
            {
                var report = new ResearchReport { Title = "C# Validator - sma_cross", Source = source };
                foreach (var key in new[] { "totalReturnPct", "maxDrawdownPct", "sharpe", "winRatePct", "profitFactor", "finalEquity" })
                    report.Stats[key] = Convert.ToDouble(python.Stats[key]) + 0.05;
                report.Stats["trades"] = trades;
                _storage.SaveReport(report);
                return report;
            }

            var matching = Validator(1);
            // Both "cSharpReportId" and "csharpReportId" are accepted, so argument names are
            // matched without regard to case.
            var matched = Ok(Run("research.compare_python_csharp_reports", ("pythonReportId", pythonId), ("cSharpReportId", matching.Id.ToString())));
            Assert.Equal("matched_within_tolerance", matched["verdict"]!.ToString());
            Assert.Empty(matched["warnings"]!);
            var comparison = _storage.GetReports().Single(report => report.Source == ResearchReportSource.PythonCSharpComparison);
            Assert.Equal("Python vs C# validation comparison - ES 5 Minute", comparison.Title);
            // Calmar appears in neither report and is marked missing, which alone does not fail
            // the match.
            Assert.Equal("missing", comparison.ValidationComparisons.Single().Metrics.Single(metric => metric.Metric == "Calmar").Status);

            var empty = Validator(0);
            // Zero trades against one gives a trade-count warning, plus a separate warning that
            // the C# side made no trades.
            var mismatched = Ok(Run("research.compare_python_csharp_reports", ("pythonReportId", pythonId), ("csharpReportId", empty.Id.ToString())));
            Assert.Equal("needs_engine_review", mismatched["verdict"]!.ToString());
            Assert.Contains(mismatched["warnings"]!, warning => warning.ToString().StartsWith("Trades: Python 1, C# 0, diff 1."));
            Assert.Contains(mismatched["warnings"]!, warning => warning.ToString().StartsWith("Trade count: Python generated trades, but C# Validator generated none."));

            var notValidator = Validator(1, ResearchReportSource.LocalScanner);
            // Only validator reports may stand on the C# side.
            Refused(Run("research.compare_python_csharp_reports", ("pythonReportId", pythonId), ("csharpReportId", notValidator.Id.ToString())), "C# report is not a validator report");
            Refused(Run("research.compare_python_csharp_reports", ("csharpReportId", notValidator.Id.ToString())), "pythonReportId is required.");
            Refused(Run("research.compare_python_csharp_reports", ("pythonReportId", pythonId)), "csharpReportId is required.");
            Refused(Run("research.compare_python_csharp_reports", ("pythonReportId", Guid.NewGuid().ToString()), ("csharpReportId", matching.Id.ToString())), "Python report not found");
        }

        [Fact]
        public void PythonCatalogStatusAndAgentJob_ThroughTheStandIn()
        {
            // Reports success, with the engine path taken from GALTEVAN_RESEARCH_ENGINE.
            var status = Ok(Run("research.python_status"));
            Assert.True((bool)status["success"]!);
            Assert.Equal(StandInPath(), status["enginePath"]!.ToString());

            var strategies = Ok(Run("research.python_list_strategies"))["strategies"]!.Select(item => item["name"]!.ToString());
            // Strategy names come back in this order.
            Assert.Equal(new[] { "breakout", "sma_cross" }, strategies);
            var presets = Ok(Run("research.python_list_presets"))["presets"]!;
            Assert.Contains(presets, preset => preset["name"]!.ToString() == "sma_cross_fast" && (int)preset["parameters"]!["slow"]! == 20);

            var workspace = Path.Combine(_folder, "agent");
            var dataset = CrossDataset();
            // job.json in the workspace holds bars, costs and two candidate parameter sets.
            WriteJson("agent/job.json", new
            {
                symbol = "ES",
                timeframe = "5 Minute",
                bars = dataset.Rows.Select(row => new { time = row.Time, open = row.Open, high = row.High, low = row.Low, close = row.Close, volume = row.Volume }),
                costs = new { slippagePerSidePct = 0 },
                candidates = new object[]
                {
                    new { strategy = "sma_cross", parameters = new { fast = 2, slow = 3 } },
                    new { strategy = "sma_cross", parameters = new { fast = 3, slow = 5 } }
                }
            });

            var agent = Ok(Run("research.python_agent_job", ("workspacePath", workspace)));

            // The result file is written into the workspace.
            Assert.Equal(Path.Combine(workspace, "worker_prescan_result.json"), agent["outputPath"]!.ToString());
            var result = JObject.Parse(File.ReadAllText(agent["outputPath"]!.ToString()));
            Assert.Equal(2, result["candidates"]!.Count());
            var best = result["candidates"]!.OrderByDescending(item => (double)item["score"]!).First();
            // The top-level parameters are those of the highest-scoring candidate, and the stored
            // report carries that score.
            Assert.Equal(best["parameters"]!.ToString(), result["parameters"]!.ToString());
            var report = _storage.GetReports().Single(item => item.Id.ToString() == agent["reportId"]!.ToString());
            Assert.Equal((double)best["score"]!, Convert.ToDouble(report.Stats["score"]), 9);
            Assert.Equal(ResearchJobStatus.Completed, _storage.GetJobs().Single().Status);

            Refused(Run("research.python_agent_job"), "workspacePath is required.");
            // An empty workspace with no job.json is refused, and the job started for it ends
            // Failed.
            Refused(Run("research.python_agent_job", ("workspacePath", Path.Combine(_folder, "empty"))), "job.json");
            Assert.Equal(ResearchJobStatus.Failed, _storage.GetJobs().OrderBy(job => job.CreatedAt).Last().Status);
        }

        [Fact]
        public void StrategySession_StartsStepsAndSummarizesInItsWorkspace()
        {
            var dataset = CrossDataset();
            SavePlainDataset(dataset);
            var config = CrossConfig(dataset, new { minTrades = 1, minProfitFactor = 1.0 });
            var workspace = Path.Combine(_folder, "session");

            // Metadata given as JSON text is merged with the symbol argument into the session
            // state.
            var start = Ok(Run("research.start_strategy_session", ("goal", "Find an ES trend entry"), ("workspacePath", workspace), ("symbol", "ES"), ("metadata", "{\"owner\":\"test\"}")));
            Assert.Equal(("active", "research"), (start["status"]!.ToString(), start["stage"]!.ToString()));
            var sessionId = start["sessionId"]!.ToString();
            var state = JObject.Parse(File.ReadAllText(Path.Combine(workspace, "session.json")));
            Assert.Equal(("ES", "test"), (state["metadata"]!["symbol"]!.ToString(), state["metadata"]!["owner"]!.ToString()));

            // A message without a config is recorded as a note.
            var note = Ok(Run("research.strategy_session_step", ("workspacePath", workspace), ("message", "Looking at trend days")));
            Assert.Equal("note", note["decision"]!["action"]!.ToString());

            // With a config, the step runs a prescan. Its passing verdict makes the decision keep
            // and queues one item.
            var step = Ok(Run("research.strategy_session_step", ("workspacePath", workspace), ("message", "Try the 2/3 cross"), ("configPath", config)));
            Assert.Equal(sessionId, step["sessionId"]!.ToString());
            Assert.Equal(("promote_to_research_lab", "keep"), (step["experiment"]!["verdict"]!.ToString(), step["decision"]!["action"]!.ToString()));
            Assert.Single(step["rionChatReviewQueue"]!);
            Assert.True(File.Exists(step["summaryPath"]!.ToString()));

            var summary = Ok(Run("research.strategy_session_summary", ("workspacePath", workspace)));
            Assert.Equal("Find an ES trend entry", summary["goal"]!.ToString());
            Assert.Single(summary["experiments"]!);
            // Two decisions are recorded, the note and the keep, and the best config points at
            // experiment 1.
            Assert.Equal(2, summary["decisions"]!.Count());
            Assert.Equal(1, (int)summary["bestConfigs"]![0]!["experiment"]!);
            Assert.Contains("Try the 2/3 cross", File.ReadAllText(Path.Combine(workspace, "session.json")));

            // Setting the stage to complete closes the session, and later steps are refused.
            var closed = Ok(Run("research.strategy_session_step", ("workspacePath", workspace), ("message", "done"), ("stage", "complete")));
            Assert.Equal("completed", closed["status"]!.ToString());
            Refused(Run("research.strategy_session_step", ("workspacePath", workspace), ("message", "more")), "is completed");

            Refused(Run("research.start_strategy_session", ("workspacePath", workspace)), "goal is required.");
            // Starting in a workspace that already holds a session is refused.
            Refused(Run("research.start_strategy_session", ("goal", "again"), ("workspacePath", workspace)), "already exists");
            Refused(Run("research.strategy_session_step", ("message", "x")), "workspacePath is required.");
            Refused(Run("research.strategy_session_step", ("workspacePath", workspace)), "message is required.");
            Refused(Run("research.strategy_session_step", ("workspacePath", Path.Combine(_folder, "none")), ("message", "x")), "No strategy session");
            Refused(Run("research.strategy_session_summary"), "workspacePath is required.");
        }

        [Fact]
        public void PythonRepair_FindsAWorkingInterpreter_OrSaysWhyNot()
        {
            var healthy = Ok(Run("research.python_repair"));
            Assert.True((bool)healthy["success"]!);
            Assert.Equal("GalteVan research engine stand-in", healthy["engine"]!.ToString());

            // Points at an interpreter path that does not exist; the new bridge picks it up at
            // construction.
            Environment.SetEnvironmentVariable("GALTEVAN_PYTHON", Path.Combine(_folder, "no-python"));
            var broken = new ResearchLabCommandBridge(_storage);
            Assert.False((bool)Ok(broken.Execute("research.python_status", null))["success"]!);
            // Repair finds python3, and that bridge keeps using it, so its next status succeeds.
            var repaired = Ok(broken.Execute("research.python_repair", null));
            Assert.Equal((true, true, "python3"), ((bool)repaired["success"]!, (bool)repaired["repaired"]!, repaired["python"]!.ToString()));
            Assert.True((bool)Ok(broken.Execute("research.python_status", null))["success"]!);

            // Points at an engine path that does not exist.
            Environment.SetEnvironmentVariable("GALTEVAN_RESEARCH_ENGINE", Path.Combine(_folder, "missing", "research_engine.py"));
            var missing = new ResearchLabCommandBridge(_storage);
            // Status still returns data, with success false and the error inside, whereas
            // list_strategies is refused outright.
            var status = Ok(missing.Execute("research.python_status", null));
            Assert.Contains("Python research engine was not found", status["error"]!.ToString());
            var notRepaired = Ok(missing.Execute("research.python_repair", null));
            Assert.False((bool)notRepaired["success"]!);
            Refused(missing.Execute("research.python_list_strategies", null), "Python research engine was not found");
        }

        /// <summary>
        /// The main window keeps one bridge for its Research items: with GALTEVAN_PYTHON naming a
        /// missing interpreter, research.python_repair's interpreter serves the next item's status
        /// and a prescan typed into Run research tool....
        /// </summary>
        [Fact]
        public void RunResearchTool_AfterPythonRepair_TheWindowsBridgeRunsTheRepairedInterpreter()
        {
            var dataset = CrossDataset();
            SavePlainDataset(dataset);
            var config = CrossConfig(dataset);
            Environment.SetEnvironmentVariable("GALTEVAN_PYTHON", Path.Combine(_folder, "no-python"));
            var window = new ResearchLabCommandBridge();

            Assert.True((bool)Ok(window.ExecuteToLog("research.python_repair", null))["repaired"]!);
            Assert.True((bool)Ok(window.ExecuteToLog("research.python_status", null))["success"]!);
            Ok(window.ExecuteToLog("research.prescan_strategy", $"configPath=\"{config}\""));
        }

        [Theory]
        [InlineData("research.run_ml_scan", "Cloud ML scan requires the desktop ML client settings")]
        [InlineData("research.create_dataset", "Dataset creation requires a chart/data source context.")]
        [InlineData("research.run_backtest", "Backtest execution is reserved for a later Research Lab phase.")]
        [InlineData("research.optimize_strategy", "Strategy optimization is reserved for a later Research Lab phase.")]
        [InlineData("research.save_strategy_version", "Strategy versioning is reserved for a later Research Lab phase.")]
        [InlineData("research.verify_four_bot_golden_master", "The 4-bot golden-master verifier is not included in this team build.")]
        [InlineData("research.nope", "Unknown research tool: research.nope")]
        [InlineData("  ", "Research tool name is required.")]
        public void ToolsThatAreNotAvailable_AndUnknownTools_AreRefused(string tool, string error)
        {
            // Every refusal leaves no job behind.
            Refused(_bridge.Execute(tool, null), error);
            Assert.Empty(_storage.GetJobs());
        }
    }
}
