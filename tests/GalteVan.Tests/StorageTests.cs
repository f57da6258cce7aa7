/*
 * Tests three layers of market data storage. The first is candle files read and written through
 * MarketDataStoreFactory, whose Parquet-or-CSV order follows a process-wide environment variable.
 * The second is the Parquet tick and bar cache, with its prepared backtest replay days. The third
 * is the historical tick-file importer, which writes day, minute and day-bar files and metadata
 * rows into the session database. Every test instance gets its own temp folder, and Dispose
 * deletes that folder. Tests that touch the variable run without parallelism. The import tests
 * share the session, so each uses a random provider folder and symbol and removes its rows
 * afterwards.
 */
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.DataProviders.Backtest;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.Classes;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.HistoricalTickData;
using GalteVan.Core.DataProviders.Storage;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.ViewModels.DataSeries;

namespace GalteVan.Tests
{
    /// <summary>
    /// Tests that change the process-wide GALTEVAN_MARKET_DATA_FORMAT variable run in this
    /// collection, alone.
    /// </summary>
    [CollectionDefinition("Process environment", DisableParallelization = true)]
    public class ProcessEnvironmentCollection
    {
    }

    /// <summary>
    /// Candle files through MarketDataStoreFactory.CreateDefault: Parquet first, CSV as fallback,
    /// GALTEVAN_MARKET_DATA_FORMAT=csv swapping them; writes replace the file atomically.
    /// </summary>
    [Collection("Process environment")]
    public class MarketDataStoreTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with an empty, unique
        /// folder. Nothing creates the folder up front, because the stores create the directories
        /// they write to.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "GalteVanStorageTests", Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Clearing the variable here, even after a failed assertion, puts later tests back on
            // the default Parquet-first order. Because the variable is process-wide, the
            // collection runs these tests one at a time.
            Environment.SetEnvironmentVariable(MarketDataStoreFactory.FormatEnvironmentVariable, null);
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Builds one-minute candles from a fixed UTC minute. Candle i has Open price+i, High +2,
        /// Low −1, Close +1 and VWAP +0.5, and only the last candle is left open. For example,
        /// Candles(3) gives opens 100, 101, 102, closes 101, 102, 103 and IsClosed true, true,
        /// false. The provenance values are set so that a round trip can be checked against them.
        /// </summary>
        private static List<IHistoricalCandle> Candles(int count, double price = 100)
        {
            var start = new DateTime(2025, 1, 15, 14, 30, 0, DateTimeKind.Utc);
            return Enumerable.Range(0, count).Select(i => (IHistoricalCandle)new Candle
            {
                Symbol = "ES",
                Time = start.AddMinutes(i),
                EventTime = start.AddMinutes(i),
                CloseTime = start.AddMinutes(i + 1),
                Sequence = i.ToString(),
                Count = 10 + i,
                Open = price + i,
                High = price + i + 2,
                Low = price + i - 1,
                Close = price + i + 1,
                Volume = 1000 + i,
                VWAP = price + i + 0.5,
                BidVolume = 400,
                AskVolume = 600,
                OpenInterest = 5000,
                IsClosed = i < count - 1,
                Origin = CandleOrigin.Downloaded,
                QualityFlags = CandleQualityFlags.Repaired
            }).ToList();
        }

        /// <summary>
        /// Compares the candles field by field but skips Symbol, EventTime and CloseTime.
        /// Provenance is checked against the constants that Candles always sets. The cast throws if
        /// a returned candle does not implement IHistoricalCandleProvenance.
        /// </summary>
        private static void AssertSameCandles(IReadOnlyList<IHistoricalCandle> expected, IReadOnlyList<IHistoricalCandle> actual)
        {
            Assert.Equal(expected.Count, actual.Count);
            for (var i = 0; i < expected.Count; i++)
            {
                Assert.Equal(expected[i].Time, actual[i].Time);
                Assert.Equal(expected[i].Sequence, actual[i].Sequence);
                Assert.Equal(expected[i].Count, actual[i].Count);
                Assert.Equal(expected[i].Open, actual[i].Open);
                Assert.Equal(expected[i].High, actual[i].High);
                Assert.Equal(expected[i].Low, actual[i].Low);
                Assert.Equal(expected[i].Close, actual[i].Close);
                Assert.Equal(expected[i].Volume, actual[i].Volume);
                Assert.Equal(expected[i].VWAP, actual[i].VWAP);
                Assert.Equal(expected[i].BidVolume, actual[i].BidVolume);
                Assert.Equal(expected[i].AskVolume, actual[i].AskVolume);
                Assert.Equal(expected[i].OpenInterest, actual[i].OpenInterest);
                Assert.Equal(expected[i].IsClosed, actual[i].IsClosed);
                Assert.Equal(CandleOrigin.Downloaded, ((IHistoricalCandleProvenance)actual[i]).Origin);
                Assert.Equal(CandleQualityFlags.Repaired, ((IHistoricalCandleProvenance)actual[i]).QualityFlags);
            }
        }

        [Fact]
        public void DefaultStore_WritesParquetAndReadsItBack_ReplacingTheFileWithoutTempLeftovers()
        {
            var store = MarketDataStoreFactory.CreateDefault();
            var basePath = Path.Combine(_folder, "ES", "20250115");

            // The default order names Parquet first. A missing file is reported as absent and
            // reads as an empty list rather than an error.
            Assert.Equal("Parquet+CSV", store.Name);
            Assert.False(store.Exists(basePath));
            Assert.Empty(store.Read(basePath, "es-20250115"));

            // The second write, two candles at price 200, must replace the three earlier candles
            // rather than merge with them.
            store.Write(basePath, Candles(3), "es-20250115");
            var replacement = Candles(2, price: 200);
            store.Write(basePath, replacement, "es-20250115");

            Assert.True(File.Exists(basePath + ".parquet"));
            Assert.False(File.Exists(basePath + ".csv"));
            // Listing the whole directory proves that the replacement left no temporary or side
            // file next to the Parquet file.
            Assert.Equal(new[] { "20250115.parquet" }, Directory.GetFiles(Path.GetDirectoryName(basePath)!).Select(Path.GetFileName));
            AssertSameCandles(replacement, store.Read(basePath, "es-20250115"));
        }

        [Fact]
        public void FormatVariableCsv_WritesCsvFirst_AndEachStoreReadsTheOthersFileWhenItsOwnIsMissing()
        {
            // The upper-case value still selects the CSV-first order, so the variable is matched
            // without regard to case.
            Environment.SetEnvironmentVariable(MarketDataStoreFactory.FormatEnvironmentVariable, "CSV");
            var csvFirst = MarketDataStoreFactory.CreateDefault();
            var basePath = Path.Combine(_folder, "20250115");
            var candles = Candles(3);

            csvFirst.Write(basePath, candles, "m");

            Assert.Equal("CSV+Parquet", csvFirst.Name);
            Assert.True(File.Exists(basePath + ".csv"));
            Assert.False(File.Exists(basePath + ".parquet"));
            AssertSameCandles(candles, csvFirst.Read(basePath, "m"));

            // With the variable cleared, a new default store looks for Parquet first, finds none,
            // and falls back to the CSV file for both Exists and Read.
            Environment.SetEnvironmentVariable(MarketDataStoreFactory.FormatEnvironmentVariable, null);
            var parquetFirst = MarketDataStoreFactory.CreateDefault();
            Assert.True(parquetFirst.Exists(basePath));
            AssertSameCandles(candles, parquetFirst.Read(basePath, "m"));
        }

        [Fact]
        public void AFileWhoseMutexWasAbandoned_StillWritesAndReads()
        {
            var store = new ParquetMarketDataStore();
            var basePath = Path.Combine(_folder, "20250115");
            // The third argument of Write and Read keys the store's named mutex. A random key
            // keeps this mutex apart from every other test.
            var mutexName = "abandoned-" + Guid.NewGuid().ToString("N");
            // The store's name for that mutex, taken by a thread that ends without releasing it.
            var name = @"Local\GalteVan.MarketData." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(mutexName)));
            // The thread opens the mutex without initial ownership, acquires it and ends while
            // holding it, which leaves the mutex abandoned. In .NET the next waiter gets an
            // AbandonedMutexException along with ownership. Join makes sure this has happened
            // before Write, so the store must get past that exception.
            var owner = new Thread(() => new Mutex(false, name).WaitOne());
            owner.Start();
            owner.Join();

            var candles = Candles(2);
            store.Write(basePath, candles, mutexName);
            AssertSameCandles(candles, store.Read(basePath, mutexName));
        }

        [Fact]
        public void UnreadablePrimaryFile_FallsBackToTheOtherStore_OrToNoCandles()
        {
            var store = MarketDataStoreFactory.CreateDefault();
            var basePath = Path.Combine(_folder, "20250115");
            // The folder must exist before the raw write, because no store has created it yet. The
            // text is not Parquet, so the primary read fails.
            Directory.CreateDirectory(_folder);
            File.WriteAllText(basePath + ".parquet", "not parquet");

            // With the Parquet file unreadable and no CSV file, the combined store returns an
            // empty list instead of throwing.
            Assert.Empty(store.Read(basePath, "m"));

            var candles = Candles(2);
            // Once a CSV file sits next to the broken Parquet file, the default store reads it as
            // the fallback.
            new CsvMarketDataStore().Write(basePath, candles, "m");
            AssertSameCandles(candles, store.Read(basePath, "m"));
        }
    }
}

namespace GalteVan.Tests
{
    /// <summary>
    /// The live tick and bar cache on a temp folder (the cache's own base-path setting).
    /// </summary>
    public class MarketDataCacheTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "GalteVanCacheTests", Guid.NewGuid().ToString("N"));
        private readonly ParquetMarketDataCache _cache;
        /// <summary>
        /// 14:00 UTC two days before today, so the ticks are always between 34 and 58 hours old. A
        /// three-day retention therefore keeps them and a one-day retention removes them.
        /// </summary>
        private readonly DateTime _minute = DateTime.UtcNow.Date.AddDays(-2).AddHours(14);

        public MarketDataCacheTests()
        {
            // The cache is rooted at the temp folder, so tick files, bar files and the
            // BacktestReplayCache directory all land under it.
            _cache = new ParquetMarketDataCache(_folder);
        }

        public void Dispose()
        {
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Only the series type and value vary. Provider, exchange and symbol stay fixed, so every
        /// key in a test points at the same instrument.
        /// </summary>
        private static MarketDataCacheKey Key(DataSeriesType type, int value = 1) => new()
        {
            Provider = "Rithmic",
            Exchange = "CME",
            Symbol = "ESH5",
            DataSeriesType = type,
            DataSeriesValue = value,
            BarType = BarType.Time
        };

        /// <summary>
        /// Times are seconds after _minute, and a negative value reaches earlier days: −86400 lands
        /// on the previous day. Bid and ask are optional.
        /// </summary>
        private MarketTickRow Trade(double seconds, double price, double size, double? bid = null, double? ask = null) => new()
        {
            TimestampUtc = _minute.AddSeconds(seconds),
            EventType = "Trade",
            LastPrice = price,
            LastSize = size,
            BidPrice = bid,
            AskPrice = ask
        };

        [Fact]
        public void AppendedTicks_AreReadBackAsTicksTickCandlesAndDerivedMinuteBars_WithCoverage()
        {
            // A tick series of value 2 closes a candle every two trades, so the four trades below
            // make two tick candles.
            var tickKey = Key(DataSeriesType.Tick, 2);
            _cache.AppendTick(tickKey, Trade(1, 100, 1, bid: 100));
            _cache.AppendTick(tickKey, Trade(2, 102, 2, ask: 102));
            _cache.AppendTick(tickKey, Trade(3, 101, 3));
            _cache.AppendTick(tickKey, Trade(61, 99, 4));
            // Flush writes the pending ticks to disk. The coverage assertions count those files.
            _cache.Flush();

            var ticks = _cache.ReadTicks(tickKey, _minute, _minute.AddMinutes(5));
            Assert.Equal(new double?[] { 100, 102, 101, 99 }, ticks.Select(t => t.LastPrice));
            // Symbol and exchange come back from the key, since Trade sets neither.
            Assert.All(ticks, t => Assert.Equal("ESH5", t.Symbol));
            Assert.All(ticks, t => Assert.Equal("CME", t.Exchange));

            var tickCandles = _cache.ReadCandles(tickKey, _minute, _minute.AddMinutes(5));
            Assert.Equal(2, tickCandles.Count);
            // The first candle holds the trades at 1 s and 2 s: open 100, high 102, low 100, close
            // 102 and volume 1+2=3.
            Assert.Equal((100d, 102d, 100d, 102d, 3d), (tickCandles[0].Open!.Value, tickCandles[0].High!.Value, tickCandles[0].Low!.Value, tickCandles[0].Close!.Value, tickCandles[0].Volume!.Value));
            // The trade at the bid counts its size of 1 as bid volume, and the trade at the ask
            // counts its size of 2 as ask volume.
            Assert.Equal((1, 2), (tickCandles[0].BidVolume, tickCandles[0].AskVolume));
            // The second candle pairs the trades at 3 s and 61 s, so it closes at the later
            // trade's time.
            Assert.Equal(_minute.AddSeconds(61), tickCandles[1].CloseTime);

            // The minute key has value 1, while the ticks were appended under value 2. The derived
            // bars are still found, so bars come from the instrument's ticks whatever the tick
            // key's value.
            var minuteKey = Key(DataSeriesType.Minute);
            var minutes = _cache.ReadBars(minuteKey, _minute, _minute.AddMinutes(5));
            Assert.Equal(2, minutes.Count);
            // The first minute holds the first three trades: open 100, high 102, low 100, close
            // 101, volume 1+2+3=6 and 3 trades. The trade at 61 s starts a second bar.
            Assert.Equal((100d, 102d, 100d, 101d, 6d, 3), (minutes[0].Open!.Value, minutes[0].High!.Value, minutes[0].Low!.Value, minutes[0].Close!.Value, minutes[0].Volume!.Value, minutes[0].TradeCount!.Value));
            Assert.Equal("DerivedFromTicks", minutes[0].Source);
            Assert.Equal(new[] { _minute, _minute.AddMinutes(1) }, _cache.ReadCandles(minuteKey, _minute, _minute.AddMinutes(5)).Select(c => c.Time));

            var coverage = _cache.GetCoverage(tickKey);
            // Tick coverage runs from the first trade to the last. Bar coverage runs from the
            // first bar's start to the second bar's end, two minutes later.
            Assert.Equal((_minute.AddSeconds(1), _minute.AddSeconds(61), 1), (coverage.FirstTickUtc!.Value, coverage.LastTickUtc!.Value, coverage.TickFiles));
            Assert.Equal((_minute, _minute.AddMinutes(2), 1), (coverage.FirstBarUtc!.Value, coverage.LastBarUtc!.Value, coverage.BarFiles));
        }

        [Fact]
        public void AppendedBars_MergeByStartAndEndAcrossFlushes_AndALiveBarWins()
        {
            var key = Key(DataSeriesType.Minute);
            // Every bar shares one start and end, so all appends hit the same slot.
            MarketBarRow Bar(double open, double close, double volume, string source) => new()
            {
                StartUtc = _minute,
                EndUtc = _minute.AddMinutes(1),
                Open = open,
                High = Math.Max(open, close),
                Low = Math.Min(open, close),
                Close = close,
                Volume = volume,
                IsClosed = true,
                Source = source
            };

            _cache.AppendBar(key, Bar(100, 101, 5, "History"));
            _cache.Flush();
            // The Resync bar is left unflushed, and the read below must still merge it with the
            // flushed History bar.
            _cache.AppendBar(key, Bar(101, 98, 7, "Resync"));

            var merged = Assert.Single(_cache.ReadBars(key, _minute, _minute.AddMinutes(1)));
            // The merge keeps the earlier open of 100, takes the highest high of 101, the lowest
            // low of 98 and the later close of 98, adds volumes 5+7=12, and joins the sources with
            // "+".
            Assert.Equal((100d, 101d, 98d, 98d, 12d), (merged.Open!.Value, merged.High!.Value, merged.Low!.Value, merged.Close!.Value, merged.Volume!.Value));
            Assert.Equal("History+Resync", merged.Source);

            // A bar from the live source replaces the merged values instead of merging: its open,
            // close and volume of 50, 51 and 1 win.
            _cache.AppendBar(key, Bar(50, 51, 1, "RithmicLiveBar"));
            var live = Assert.Single(_cache.ReadCandles(key, _minute, _minute.AddMinutes(1)));
            Assert.Equal((50d, 51d, 1d), (live.Open!.Value, live.Close!.Value, live.Volume!.Value));
        }

        [Fact]
        public void RepeatedTicksInOneFlush_AreStoredOnce()
        {
            var key = Key(DataSeriesType.Tick);
            _cache.AppendTick(key, Trade(1, 100, 1));
            // The exact repeat is dropped. The third trade differs only in size, so it is kept,
            // which leaves sizes 1 and 2 even without a Flush.
            _cache.AppendTick(key, Trade(1, 100, 1));
            _cache.AppendTick(key, Trade(1, 100, 2));

            Assert.Equal(new double?[] { 1, 2 }, _cache.ReadTicks(key, _minute, _minute.AddMinutes(1)).Select(t => t.LastSize));
        }

        [Fact]
        public void PruneExpiredTicks_DeletesTickDaysOlderThanRetention_AndClearRemovesTheSymbol()
        {
            var key = Key(DataSeriesType.Tick);
            _cache.AppendTick(key, Trade(1, 100, 1));
            _cache.Flush();

            // The ticks are 34 to 58 hours old, so a three-day retention leaves them in place.
            _cache.PruneExpiredTicks(TimeSpan.FromDays(3));
            Assert.Single(_cache.ReadTicks(key, _minute, _minute.AddMinutes(1)));

            _cache.PruneExpiredTicks(TimeSpan.FromDays(1));
            Assert.Empty(_cache.ReadTicks(key, _minute, _minute.AddMinutes(1)));
            // Pruning removes tick files only: the minute bars derived from those ticks survive.
            Assert.NotEmpty(_cache.ReadBars(Key(DataSeriesType.Minute), _minute, _minute.AddMinutes(1)));

            // Clear with the tick key also removes the instrument's bar files, so coverage reports
            // no bar files.
            _cache.Clear(key);
            Assert.Empty(_cache.ReadBars(Key(DataSeriesType.Minute), _minute, _minute.AddMinutes(1)));
            Assert.Equal(0, _cache.GetCoverage(key).BarFiles);
        }

        [Fact]
        public void PreparedReplay_BuildsADayFileAndManifestOnce_HitsIt_AndRebuildsWhenTheTickFileGrows()
        {
            var key = Key(DataSeriesType.Tick, 2);
            // Four trades under a value-2 tick series make two candles. They are never flushed,
            // and the prepared read still sees them.
            foreach (var (second, price) in new[] { (1, 100d), (2, 101d), (3, 102d), (4, 103d) })
                _cache.AppendTick(key, Trade(second, price, 1));
            var day = _minute.Date;
            var progress = new List<PreparedBacktestReplayProgress>();

            // The range ends one tick before the next midnight, so exactly one day is asked for.
            // The callback collects progress reports.
            var built = _cache.ReadPreparedBacktestReplayCandles(key, "CME ETH", day, day.AddDays(1).AddTicks(-1), CancellationToken.None, progress.Add);

            Assert.Equal((0, 1), (built.CacheHitDays, built.CacheBuiltDays));
            // Candles pair trades 1–2 and 3–4, which gives opens 100, 102 and closes 101, 103.
            Assert.Equal(new double?[] { 100, 102 }, built.Candles.Select(c => c.Open));
            Assert.Equal(new double?[] { 101, 103 }, built.Candles.Select(c => c.Close));
            // Building the single day produces exactly one progress report.
            Assert.Equal(new PreparedBacktestReplayProgress(1, 1, day, false, true, 2), Assert.Single(progress));
            var manifest = Assert.Single(Directory.GetFiles(Path.Combine(_folder, "BacktestReplayCache"), "*.manifest.json", SearchOption.AllDirectories));
            // The manifest path carries the session name, the UTC folder, a folder named for
            // series type, value and bar type, and the day.
            Assert.Contains(Path.Combine("CME ETH", "UTC", "Tick_2_Time_", $"{day:yyyyMMdd}.manifest.json"), manifest);

            // An unchanged tick file lets the second read reuse the built day.
            var hit = _cache.ReadPreparedBacktestReplayCandles(key, "CME ETH", day, day.AddDays(1).AddTicks(-1), CancellationToken.None);
            Assert.Equal((1, 0), (hit.CacheHitDays, hit.CacheBuiltDays));
            Assert.Equal(built.Candles.Select(c => c.Time), hit.Candles.Select(c => c.Time));

            // The new trade grows the tick file, so the manifest no longer matches and the day is
            // rebuilt. The lone fifth trade becomes a third candle that opens at 104.
            _cache.AppendTick(key, Trade(5, 104, 1));
            var rebuilt = _cache.ReadPreparedBacktestReplayCandles(key, "CME ETH", day, day.AddDays(1).AddTicks(-1), CancellationToken.None);
            Assert.Equal((0, 1), (rebuilt.CacheHitDays, rebuilt.CacheBuiltDays));
            Assert.Equal(new double?[] { 100, 102, 104 }, rebuilt.Candles.Select(c => c.Open));

            _cache.PruneExpiredTicks(TimeSpan.FromDays(1));
            // After its ticks are pruned, the prepared day is still served from cache with all
            // three candles.
            var sealedDay = _cache.ReadPreparedBacktestReplayCandles(key, "CME ETH", day, day.AddDays(1).AddTicks(-1), CancellationToken.None);
            Assert.Equal((1, 3), (sealedDay.CacheHitDays, sealedDay.Candles.Count));
        }

        [Fact]
        public void PreparedReplay_SkipsDaysWithoutTicks_AndNonTickSeries()
        {
            var day = _minute.Date;
            _cache.AppendTick(Key(DataSeriesType.Tick), Trade(1, 100, 1));

            // This range ends two days before the only tick day, so nothing is built or hit.
            var empty = _cache.ReadPreparedBacktestReplayCandles(Key(DataSeriesType.Tick), "S", day.AddDays(-3), day.AddDays(-2), CancellationToken.None);
            var minute = _cache.ReadPreparedBacktestReplayCandles(Key(DataSeriesType.Minute), "S", day, day.AddDays(1), CancellationToken.None);

            Assert.Equal((0, 0, 0), (empty.Candles.Count, empty.CacheHitDays, empty.CacheBuiltDays));
            // A non-tick series returns the shared Empty result itself.
            Assert.Same(PreparedBacktestReplayReadResult.Empty, minute);
            // Neither call created the cache's v1 directory, so nothing was written to disk.
            Assert.False(Directory.Exists(Path.Combine(_folder, "BacktestReplayCache", "v1")));
        }

        [Fact]
        public void PreparedReplayPrune_DeletesDaysPastRetention_ThenLeastRecentlyUsedOverQuota()
        {
            var key = Key(DataSeriesType.Tick);
            var day = _minute.Date;
            // This trade falls on the previous day, which gives that day its own prepared file.
            _cache.AppendTick(key, Trade(-86400, 99, 1));
            _cache.AppendTick(key, Trade(1, 100, 1));
            // The previous day is read first, so it is the least recently used of the two.
            _cache.ReadPreparedBacktestReplayCandles(key, "S", day.AddDays(-1), day.AddDays(-1), CancellationToken.None);
            _cache.ReadPreparedBacktestReplayCandles(key, "S", day, day, CancellationToken.None);
            var root = Path.Combine(_folder, "BacktestReplayCache");
            // Lists every file name under the cache root, sorted, so both the manifests and the
            // Parquet files are checked.
            string[] Days() => Directory.GetFiles(root, "*.*", SearchOption.AllDirectories).Select(Path.GetFileName).Order().ToArray()!;
            var newest = Directory.GetFiles(root, $"{day:yyyyMMdd}.parquet", SearchOption.AllDirectories).Single();

            // Zero retention removes nothing by age. A quota equal to the newest day's Parquet
            // file leaves room for that day only, so the earlier-used previous day is evicted.
            _cache.PrunePreparedBacktestReplayCache(TimeSpan.Zero, new FileInfo(newest).Length);
            Assert.Equal(new[] { $"{day:yyyyMMdd}.manifest.json", $"{day:yyyyMMdd}.parquet" }, Days());

            // A one-day retention then removes the remaining day, which is two days old.
            _cache.PrunePreparedBacktestReplayCache(TimeSpan.FromDays(1), 0);
            Assert.Empty(Days());
        }
    }
}

namespace GalteVan.Tests
{
    /// <summary>
    /// Historical tick files imported into the documents folder of the test home and the session's
    /// database, each test under a provider folder and symbol of its own.
    /// </summary>
    [Collection("Session")]
    public class TickImportTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "GalteVanImportTests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A random provider folder and symbol keep each test's files and metadata rows apart
        /// inside the shared session.
        /// </summary>
        private readonly string _provider = "Imported" + Guid.NewGuid().ToString("N")[..8];
        private readonly string _symbol = "T" + Guid.NewGuid().ToString("N")[..8];
        private readonly int _providerId;
        private readonly HistoricalTickDataImporter _importer = new();
        private readonly List<string> _messages = new();

        public TickImportTests(SessionFixture fixture)
        {
            Directory.CreateDirectory(_folder);
            // The collected messages let a test check what the importer reported, such as a
            // skipped header.
            _importer.RaiseMessageEvent += (_, e) => _messages.Add(e.Message);
            using var context = Session.Instance.DbContextFactory.GetContext();
            // Single throws unless exactly one provider row has this code. Every import and
            // metadata query uses its id.
            _providerId = context.DataProviders.Single(provider => provider.Code == "Historical Data").Id;
        }

        /// <summary>
        /// The importer writes under this folder of the test home.
        /// </summary>
        private static string HistoricalData => Path.Combine(TestHome.Documents, "GalteVan", "DB", "HistoricalData");

        public void Dispose()
        {
            Directory.Delete(_folder, true);
            // Also removes the fixed "ES 06-25" folder, which the file-name import writes into the
            // shared Historical Data folder.
            foreach (var folder in new[] { Path.Combine(HistoricalData, _provider), Path.Combine(HistoricalData, "Historical Data", "futures", "tick", "ES 06-25") })
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }

            using var context = Session.Instance.DbContextFactory.GetContext();
            // Deletes the metadata rows for both symbols so that later tests start clean.
            context.HistoricalMetaDatas.RemoveRange(context.HistoricalMetaDatas.Where(row => row.Symbol == _symbol || row.Symbol == "ES 06-25"));
            context.SaveChanges();
        }

        private string TickFile(string name, params string[] lines)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// Reads through a new default store. The parts are folders followed by the file's base
        /// name without an extension, and the third argument is only a lock key. A missing file
        /// reads as empty.
        /// </summary>
        private static IReadOnlyList<IHistoricalCandle> Stored(params string[] parts)
            => MarketDataStoreFactory.CreateDefault().Read(Path.Combine(new[] { HistoricalData }.Concat(parts).ToArray()), "test");

        private List<(string Type, DateTime Start, DateTime End)> MetaData(string symbol)
        {
            using var context = Session.Instance.DbContextFactory.GetContext();
            // Ordering by type puts Day, Minute and Tick in that order, then by start.
            // AsEnumerable moves the tuple projection into memory.
            return context.HistoricalMetaDatas
                .Where(row => row.Symbol == symbol && row.DataProviderId == _providerId)
                .OrderBy(row => row.DataSeriesType).ThenBy(row => row.PeriodStart)
                .AsEnumerable()
                .Select(row => (row.DataSeriesType!, row.PeriodStart, row.PeriodEnd))
                .ToList();
        }

        [Fact]
        public async Task ImportTickData_StoresDayFilesMinuteAndDayBars_AndMetaDataRows()
        {
            // One line per format is imported. The first line is a header. Next comes a compact
            // time with a fractional part, 500000, read as half a second, then a dashed date with
            // milliseconds, then a slashed date with five fields, yielding price 2502 and volume
            // 4. The last line has no space and falls on the next day.
            var file = TickFile("ticks.txt",
                "DateTime;Price;Volume",
                "20250115 120000;2500.25;3",
                "20250115 120000 500000;2501.00;2",
                "2025-01-15 12:00:45.250;2499.50;1.5",
                "01/15/2025 12:01:10;0;0;2502;4",
                "20250116120000;2510;5");

            var count = await _importer.ImportTickDataAsync(file, _symbol, _provider, _providerId, 1, generateMinuteBars: true, generateDayBars: true);

            Assert.Equal(5, count);
            Assert.Contains("Header row detected, skipping first line...", _messages);
            var day1 = new DateTime(2025, 1, 15, 12, 0, 0);
            var ticks = Stored(_provider, "tick", _symbol, "20250115");
            // Times are 12:00:00, plus 0.5 s, plus 45.25 s and 12:01:10, on the first day.
            Assert.Equal(new[] { day1, day1.AddMilliseconds(500), day1.AddMilliseconds(45250), day1.AddSeconds(70) }, ticks.Select(t => t.Time));
            Assert.Equal(new double?[] { 2500.25, 2501, 2499.5, 2502 }, ticks.Select(t => t.Close));
            // The 1.5 volume is read back as 2.
            Assert.Equal(new double?[] { 3, 2, 2, 4 }, ticks.Select(t => t.Volume));
            Assert.Single(Stored(_provider, "tick", _symbol, "20250116"));

            // Minute bars for the month share one file, named for the month's first day.
            var minutes = Stored(_provider, "minute", "1", _symbol, "20250101");
            Assert.Equal(new[] { day1, day1.AddMinutes(1), day1.AddDays(1) }, minutes.Select(c => c.Time));
            // The first minute holds three ticks: open 2500.25, high 2501, low 2499.5, close
            // 2499.5 and volume 3+2+2=7.
            Assert.Equal((2500.25, 2501d, 2499.5, 2499.5, 7d, 3), (minutes[0].Open!.Value, minutes[0].High!.Value, minutes[0].Low!.Value, minutes[0].Close!.Value, minutes[0].Volume!.Value, minutes[0].Count!.Value));
            // Day files are named by the UTC date of the bar's open taken as local, as tick files are.
            var days = Stored(_provider, "day", _symbol, $"{day1.Date.ToUniversalTime():yyyyMMdd}");
            // The first day's bar covers four ticks: open 2500.25, high 2502, low 2499.5, close
            // 2502 and volume 3+2+2+4=11.
            Assert.Equal((2500.25, 2502d, 2499.5, 2502d, 11d), (days[0].Open!.Value, days[0].High!.Value, days[0].Low!.Value, days[0].Close!.Value, days[0].Volume!.Value));
            Assert.Single(Stored(_provider, "day", _symbol, $"{day1.Date.AddDays(1).ToUniversalTime():yyyyMMdd}"));

            var start = day1.ToUniversalTime();
            // Tick times are local and stored as UTC. The day row spans local midnight to local
            // midnight. The minute row runs from the first tick to the last minute bar's start.
            // There is one tick row per UTC day, ending a millisecond before the next.
            Assert.Equal(new[]
            {
                ("Day", day1.Date.ToUniversalTime(), day1.Date.AddDays(1).ToUniversalTime()),
                ("Minute", start, start.AddDays(1)),
                ("Tick", start.Date, start.Date.AddDays(1).AddMilliseconds(-1)),
                ("Tick", start.Date.AddDays(1), start.Date.AddDays(2).AddMilliseconds(-1))
            }, MetaData(_symbol));
        }

        [Fact]
        public async Task ImportingAgain_MergesTicksByTime_AndWidensMetaData_AddingOnlyNewTickDays()
        {
            // The second file repeats the 12:01 time with another price and adds a tick two days
            // later.
            var first = TickFile("first.txt", "20250115 120000;100;1", "20250115 120100;101;1");
            var second = TickFile("second.txt", "20250115 120100;102;2", "20250115 120200;103;1", "20250117 120000;104;1");

            await _importer.ImportTickDataAsync(first, _symbol, _provider, _providerId, 1, generateMinuteBars: true);
            await _importer.ImportTickDataAsync(second, _symbol, _provider, _providerId, 1, generateMinuteBars: true);

            // The second import's tick at 12:01 replaces the first one's, leaving closes 100, 102
            // and 103.
            Assert.Equal(new double?[] { 100, 102, 103 }, Stored(_provider, "tick", _symbol, "20250115").Select(t => t.Close));
            // The bars are 12:00, 12:01 and 12:02, plus one on the later day: four in all.
            Assert.Equal(4, Stored(_provider, "minute", "1", _symbol, "20250101").Count);
            var rows = MetaData(_symbol);
            // There are three tick rows on consecutive days, from the first tick day to the last,
            // with no duplicate for the first day.
            Assert.Equal(
                new[] { new DateTime(2025, 1, 15), new DateTime(2025, 1, 16), new DateTime(2025, 1, 17) },
                rows.Where(row => row.Type == "Tick").Select(row => row.Start));
            var minute = Assert.Single(rows, row => row.Type == "Minute");
            // The minute row is widened to end at the later day's 12:00 bar instead of a second
            // row being added.
            Assert.Equal((new DateTime(2025, 1, 15, 12, 0, 0).ToUniversalTime(), new DateTime(2025, 1, 17, 12, 0, 0).ToUniversalTime()), (minute.Start, minute.End));
        }

        [Fact]
        public async Task ImportingTheSameFileAgain_KeepsEveryTickOfASecond()
        {
            var file = TickFile("ticks.txt", "20250115 120000;100;1", "20250115 120000;101;2");

            await _importer.ImportTickDataAsync(file, _symbol, _provider, _providerId, 1);
            await _importer.ImportTickDataAsync(file, _symbol, _provider, _providerId, 1);

            // Two ticks in the same second are both kept, and importing the file again neither
            // doubles nor collapses them.
            Assert.Equal(new double?[] { 100, 101 }, Stored(_provider, "tick", _symbol, "20250115").Select(t => t.Close));
        }

        [Fact]
        public async Task ImportTickDataAuto_TakesTheSymbolFromTheFileName_IntoTheImportedDataFolder()
        {
            // The symbol is the part of the file name before the date range. It keeps its inner
            // space.
            var file = TickFile("ES 06-25 20250115-20250402.Last.txt", "20250115 120000;5000;1");

            // Imported through the shared Historical Data provider code, the file lands in its
            // futures/tick folder.
            Assert.Equal(1, await _importer.ImportTickDataAutoAsync(file, "Historical Data", _providerId, 1));

            Assert.Single(Stored("Historical Data", "futures", "tick", "ES 06-25", "20250115"));
            Assert.True(HistoricalTickDataImporter.HasExistingTickData("Historical Data", "ES 06-25"));
            Assert.Single(MetaData("ES 06-25"));
        }

        [Fact]
        public async Task ImportedSymbol_IsOfferedByTheChartsInstrumentSelector()
        {
            // Remembers whether a backtest connection existed beforehand, so the finally block
            // removes only a connection this test made.
            var created = !Session.Instance.ConfiguredConnections.OfType<BacktestConnection>().Any();
            // As Data > Import historical tick file imports it.
            var backtest = Session.Instance.EnsureBacktestConnection();
            try
            {
                var file = TickFile(_symbol + " 20250115-20250115.Last.txt", "20250115 120000;5000;1");
                await _importer.ImportTickDataAutoAsync(file, "Historical Data", backtest.DataProviderId, backtest.Id, generateMinuteBars: true, generateDayBars: true);

                // As the instrument selector of Chart > New chart fetches its lists.
                var chartParams = new ChartParamsViewModel();
                // Loads the instrument lists the way the chart dialog does. The imported symbol
                // must appear in the Backtest list, tied to that connection.
                await chartParams.FetchData();
                var imported = Assert.Single(chartParams.InstrumentLists, list => list.Name == "Backtest");
                Assert.Contains(imported.Instruments, instrument => instrument.Symbol == _symbol && instrument.ConnectionId == backtest.Id);
            }
            finally
            {
                // The start-up test makes the session's backtest connection from a row of its own.
                if (created)
                {
                    // Removes the made connection both from the session's list and from the
                    // database.
                    Session.Instance.ConfiguredConnections.Remove(backtest);
                    using var context = Session.Instance.DbContextFactory.GetContext();
                    context.Connections.RemoveRange(context.Connections.Where(row => row.Id == backtest.Id));
                    context.SaveChanges();
                }
            }
        }

        /// <summary>
        /// The symbol is what comes before the date range and the Last, Bid or Ask suffix, dots and
        /// spaces included. A blank name gives null.
        /// </summary>
        [Theory]
        [InlineData("NQ.c.0 20250115-20250402.Last.txt", "NQ.c.0")]
        [InlineData("GC 20250115-20250402.Bid.txt", "GC")]
        [InlineData("ES 06-25 20250115-20250402.Ask.txt", "ES 06-25")]
        [InlineData(" .txt", null)]
        public void ExtractSymbolFromFilePath_ReadsSymbolAndContractMonth(string name, string? symbol)
        {
            Assert.Equal(symbol, HistoricalTickDataImporter.ExtractSymbolFromFilePath(Path.Combine(_folder, name)));
        }

        [Fact]
        public async Task MalformedLine_StopsTheImportWithItsLineNumber_AfterEarlierDaysWereWritten()
        {
            var file = TickFile("bad.txt",
                "20250115 120000;100;1",
                "20250116 120000;101;1",
                "20250116 120100;abc;1");

            var error = await Assert.ThrowsAsync<FormatException>(() => _importer.ImportTickDataAsync(file, _symbol, _provider, _providerId, 1));

            Assert.Contains("line 3", error.Message);
            Assert.Contains("Invalid price value 'abc'", error.Message);
            // The first day's file was already written when the error hit. The second day's valid
            // line was not, and no metadata row was added.
            Assert.Single(Stored(_provider, "tick", _symbol, "20250115"));
            Assert.Empty(Stored(_provider, "tick", _symbol, "20250116"));
            Assert.Empty(MetaData(_symbol));
        }

        /// <summary>
        /// The cases are a missing volume, month 13, a negative volume, and a header on the second
        /// line after an empty first line.
        /// </summary>
        [Theory]
        [InlineData("20250115 120000;100")]
        [InlineData("20251315 120000;100;1")]
        [InlineData("20250115 120000;100;-2.5")]
        [InlineData("", "DateTime;Price;Volume")]
        public async Task UnreadableLines_AndAHeaderBelowTheFirstLine_AreRejected(params string[] lines)
        {
            var file = TickFile("bad.txt", lines);

            await Assert.ThrowsAsync<FormatException>(() => _importer.ImportTickDataAsync(file, _symbol, _provider, _providerId, 1));
        }

        [Fact]
        public async Task HeaderOnlyFile_ImportsNothing_AndAMissingFileThrows()
        {
            // A header-only file imports zero ticks and adds no metadata. A missing file throws
            // FileNotFoundException.
            Assert.Equal(0, await _importer.ImportTickDataAsync(TickFile("empty.txt", "Time;Price;Volume"), _symbol, _provider, _providerId, 1));
            Assert.Empty(MetaData(_symbol));
            await Assert.ThrowsAsync<FileNotFoundException>(() => _importer.ImportTickDataAsync(Path.Combine(_folder, "none.txt"), _symbol, _provider, _providerId, 1));
        }
    }
}
