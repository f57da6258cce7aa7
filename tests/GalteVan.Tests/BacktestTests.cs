/*
 * Tests for backtesting, historical data loading, performance metrics, audit reports, trade export
 * and playback replay, run against market-data files written to disk under the test home.
 * TestStore writes minute bars and ticks in the importer's folder layout under a fresh symbol per
 * test and deletes those folders afterwards. ProviderConnection stands in for a data provider and
 * records each history range it is asked for. The run and playback classes share the Session
 * singleton and its backtest and playback connections, so they sit in the "Session" collection and
 * remove what they add. ChartWindowSteps and BarRecorder replay the chart window's steps and
 * record exactly which bars a strategy was given.
 */
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataCalc.Backtesting;
using GalteVan.Core.DataCalc.Performance;
using GalteVan.Core.DataCalc.SdkRuntime;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.HistoricalTickData;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Playback;
using GalteVan.Core.DataProviders.Storage;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Managers;
using GalteVan.Core.Market;
using GalteVan.Core.ViewModels.DataSeries;
using GalteVan.Model.Model;
using StoredCandle = GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.Classes.Candle;

namespace GalteVan.Tests
{
    /// <summary>
    /// Candles the tests put into the market-data store under the test home, in the importer's
    /// layout, each test under symbols of its own.
    /// </summary>
    internal static class TestStore
    {
        /// <summary>
        /// Every path the tests write or delete lies under this root, so Delete never reaches
        /// outside the test home's documents.
        /// </summary>
        public static string Root => Path.Combine(TestHome.Documents, "GalteVan", "DB", "HistoricalData");

        /// <summary>
        /// Six upper-case hex digits from a new GUID follow the prefix, giving each test instance a
        /// folder name of its own; Delete matches folders by this exact name.
        /// </summary>
        public static string NewSymbol(string prefix = "BT") => prefix + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();

        /// <summary>
        /// A stock with multiplier 1 and a 0.25 tick. The range-bar test measures its bar size in
        /// these ticks, and the run tests' expected profits are plain price differences.
        /// </summary>
        public static Instrument Stock(string symbol) => new Instrument { Symbol = symbol, Type = "Stock", Multiplier = 1, PriceIncrements = "0.25" };

        /// <summary>
        /// Only the "Historical Data" provider has the extra "futures" level, whatever the
        /// instrument type; any other provider, such as a ProviderConnection's random name, puts
        /// the timeframe straight under the provider.
        /// </summary>
        public static string Folder(string provider, string timeframe, string symbol) =>
            provider == "Historical Data"
                ? Path.Combine(Root, provider, "futures", timeframe, symbol)
                : Path.Combine(Root, provider, timeframe, symbol);

        /// <summary>
        /// One-minute bars from start, one per (open, high, low, close).
        /// </summary>
        public static List<IHistoricalCandle> Bars(DateTime start, params (double O, double H, double L, double C)[] bars) =>
            bars.Select((bar, i) => (IHistoricalCandle)new StoredCandle
            {
                // Every candle gets the same placeholder symbol; the folder it is written to is
                // what ties it to a test symbol.
                Symbol = "test",
                Time = start.AddMinutes(i),
                EventTime = start.AddMinutes(i),
                CloseTime = start.AddMinutes(i + 1),
                Open = bar.O,
                High = bar.H,
                Low = bar.L,
                Close = bar.C,
                Volume = 10,
                IsClosed = true
            }).ToList();

        /// <summary>
        /// Bars that open at the previous close and reach half a point past open and close.
        /// </summary>
        public static List<IHistoricalCandle> Closes(DateTime start, params double[] closes) =>
            Bars(start, closes.Select((close, i) =>
            {
                // The first bar has no previous close, so it opens at its own close. For example,
                // closes 1 and 2 give bars (1, 1.5, 0.5, 1) and (1, 2.5, 0.5, 2).
                var open = i == 0 ? close : closes[i - 1];
                // The half-point wicks decide fills in the run tests: a bar from 99 down to 98 has
                // a low of 98.5, which is enough to fill a 98.5 buy limit.
                return (open, Math.Max(open, close) + 0.5, Math.Min(open, close) - 0.5, close);
            }).ToArray());

        /// <summary>
        /// Writes one file per calendar year, named yyyy0101, under provider/minute/1/symbol.
        /// </summary>
        public static void WriteMinuteBars(string provider, string symbol, IEnumerable<IHistoricalCandle> bars)
        {
            var store = MarketDataStoreFactory.CreateDefault();
            // Grouping goes by Time, the bar's open, so a bar opening in a year's last minute
            // stays in that year's file.
            foreach (var year in bars.GroupBy(bar => bar.Time.Year))
                store.Write(Path.Combine(Folder(provider, Path.Combine("minute", "1"), symbol), $"{year.Key}0101"), year.ToList(), "test-" + symbol);
        }

        /// <summary>
        /// Writes one file per calendar day of tick time, named yyyyMMdd, always under the
        /// "Historical Data" provider's futures/tick folder, where the playback and tick-series
        /// tests expect their ticks.
        /// </summary>
        public static void WriteTicks(string symbol, IEnumerable<IHistoricalCandle> ticks)
        {
            var store = MarketDataStoreFactory.CreateDefault();
            foreach (var day in ticks.GroupBy(tick => tick.Time.Date))
                store.Write(Path.Combine(Folder("Historical Data", "tick", symbol), $"{day.Key:yyyyMMdd}"), day.ToList(), "test-" + symbol);
        }

        /// <summary>
        /// Removes every folder below Root, at any depth, whose own name equals one of the symbols,
        /// so a symbol's minute, tick and day folders under every provider go together. Does
        /// nothing when Root does not exist.
        /// </summary>
        public static void Delete(params string[] symbols)
        {
            if (!Directory.Exists(Root))
                return;

            // The folder list is built in full before anything is deleted, so the enumeration
            // never walks folders that are disappearing.
            foreach (var folder in Directory.EnumerateDirectories(Root, "*", SearchOption.AllDirectories).ToList())
            {
                // A listed folder may already be gone, deleted along with a matching parent, so
                // its existence is checked again before deleting.
                if (symbols.Contains(Path.GetFileName(folder)) && Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }

    /// <summary>
    /// A provider connection whose client answers history requests from the candles it was given,
    /// counting the requests.
    /// </summary>
    internal sealed class ProviderConnection : IConnection
    {
        /// <summary>
        /// The candles are copied into a new list once; adding to or removing from the caller's
        /// collection later does not change what the client serves.
        /// </summary>
        public ProviderConnection(IEnumerable<IHistoricalCandle> candles)
        {
            Client = new ProviderClient(candles.ToList());
        }

        public int Id { get; set; }
        public string Name { get; set; } = "Provider";
        /// <summary>
        /// A random provider name per connection gives each test its own store folder under Root.
        /// Bars written with WriteMinuteBars under this name are seen only through this connection.
        /// </summary>
        public string DataProvider { get; set; } = "Provider" + Guid.NewGuid().ToString("N")[..6];
        public int DataProviderId { get; set; }
        /// <summary>
        /// Reports itself connected from the start; Connect and Disconnect do nothing.
        /// </summary>
        public bool IsConnected { get; set; } = true;
        public IDataProviderClient Client { get; set; }
        /// <summary>
        /// Typed access to the client, used to read the Requests it has recorded.
        /// </summary>
        public ProviderClient Provider => (ProviderClient)Client;
        public void Connect() { }
        public void Disconnect() { }
    }

    internal sealed class ProviderClient : IDataProviderClient
    {
        private readonly List<IHistoricalCandle> _candles;

        public ProviderClient(List<IHistoricalCandle> candles) => _candles = candles;

        /// <summary>
        /// Each GetHistoricalData call appends its range here, in call order. Tests assert the list
        /// is empty when stored bars should suffice, and compare the exact ranges when only the
        /// gaps should be fetched.
        /// </summary>
        public List<(DateTime Start, DateTime End)> Requests { get; } = new();

        public string ServerName { get; set; }
        public TimeSpan TimestampOffset { get; set; }
        public string Message { get; set; }
        public bool IsTestMode { get; set; }
        public EventHandler<IResponse> OrderStatusChanged { get; set; }
        public EventHandler<IResponse> PositionChanged { get; set; }
        public EventHandler<IResponse> AccountChanged { get; set; }

        /// <summary>
        /// The request carries only the two dates and ignores the series parameters, so the client
        /// serves the same candles for any timeframe or symbol.
        /// </summary>
        public IRequest GetHistoricalDataRequest(DataSeriesParams dataSeriesParams, DateTime startDate, DateTime endDate) => new RangeRequest(startDate, endDate);

        /// <summary>
        /// Both bounds are inclusive on the candle's open time, so a range ending at 10:07 returns
        /// the 10:07 bar. The range is recorded before filtering, so a request with an empty answer
        /// still counts.
        /// </summary>
        public Task<IResponse> GetHistoricalData(IRequest request)
        {
            var range = (RangeRequest)request;
            Requests.Add((range.Start, range.End));
            return Task.FromResult<IResponse>(new HistoricalDataResponse { Candles = _candles.Where(c => c.Time >= range.Start && c.Time <= range.End).ToList() });
        }

        /// <summary>
        /// The rest of the interface answers null, false, true or a completed task and has no other
        /// effect; only the two history calls have behaviour.
        /// </summary>
        public Task<IResponse> TestConnection(IRequest request) => Task.FromResult<IResponse>(null);
        public Task<bool> Connect(IRequest request = null) => Task.FromResult(true);
        public Task<bool> SubscribeToOrderRouting(IRequest request) => Task.FromResult(false);
        public Task<IResponse> GetInstruments(IRequest request = null) => Task.FromResult<IResponse>(null);
        public Task<object> GetInstrument(IRequest request) => Task.FromResult<object>(null);
        public Task<IResponse> FindInstruments(IRequest request) => Task.FromResult<IResponse>(null);
        public void SubscribeToLive(IRequest request, Action<string, IEnumerable<ICandle>> callback) { }
        public void UnSubscribeFromLive(IRequest request, Action<string, IEnumerable<ICandle>> callback) { }
        public Task InitAccount() => Task.CompletedTask;
        public Task SubmitOrder(IRequest request) => Task.CompletedTask;
        public Task CancelOrder(IRequest request) => Task.CompletedTask;
        public Task ChangeOrder(IRequest request) => Task.CompletedTask;
        public IRequest GetLiveDataRequest(DataSeriesParams dataSeriesParams) => null;
        public Task Disconnect() => Task.CompletedTask;

        /// <summary>
        /// GetHistoricalData casts the request to this record, so it accepts only requests built by
        /// GetHistoricalDataRequest above.
        /// </summary>
        private sealed record RangeRequest(DateTime Start, DateTime End) : IRequest;
    }

    public class BacktestDataRangePlanTests
    {
        [Fact]
        public void PlanForFutures_ShiftsToTheSessionsAndLoadsThirtyDaysOfWarmUp_OthersLoadTheCalendarDaysOnly()
        {
            // A future with series value 5 whose time frame base is left at the view model's Days;
            // the assertions below check it stays Days.
            var futures = new DataSeriesParamsViewModel { Instrument = new Instrument { Symbol = "ESM5", Type = "Future" }, DataSeriesValue = 5 };
            // Start and end fall partway through the first and last day, which shows the widening
            // to whole calendar days.
            var plan = BacktestDataRangePlan.Create(futures, new DateTime(2025, 3, 10, 15, 30, 0), new DateTime(2025, 3, 12, 8, 0, 0));

            // The requested range becomes midnight of the first day through the last tick before
            // midnight after the last day.
            Assert.Equal((new DateTime(2025, 3, 10), new DateTime(2025, 3, 13).AddTicks(-1)), (plan.RequestedStart, plan.RequestedEnd));
            // For futures the evaluation window moves to sessions: from 18:00 the evening before
            // the first day to 17:00 on the last day.
            Assert.Equal((new DateTime(2025, 3, 9, 18, 0, 0), new DateTime(2025, 3, 12, 17, 0, 0)), (plan.EvaluationStart, plan.EvaluationEnd));
            // Loading starts thirty days before the evaluation start, keeping its 18:00, and ends
            // where evaluation ends; the extra days are the warm-up.
            Assert.Equal((new DateTime(2025, 2, 7, 18, 0, 0), plan.EvaluationEnd), (plan.HistoricalLoadStart, plan.HistoricalLoadEnd));

            // The execution parameters are a separate object: a custom range over the whole load
            // window that keeps series value 5, while the caller's view model keeps Days.
            var execution = plan.CreateExecutionParameters(futures);
            Assert.NotSame(futures, execution);
            Assert.Equal((TimeFrameBase.CustomRange, plan.HistoricalLoadStart, plan.HistoricalLoadEnd, 5), (execution.SelectedTimeFrameBase, execution.PeriodStart, execution.PeriodEnd, execution.DataSeriesValue));
            Assert.Equal(TimeFrameBase.Days, futures.SelectedTimeFrameBase);

            // ApplyTo copies the evaluation window into the context and sets both evaluation flags
            // to true.
            var context = new DataCalcContext(execution);
            plan.ApplyTo(context);
            Assert.Equal((plan.EvaluationStart, plan.EvaluationEnd, true, true),
                (context.EvaluationStartDate, context.EvaluationEndDate, context.ResetTradingStateAtEvaluationStart, context.RestrictStrategyToEvaluationRange));

            // A stock keeps calendar days: evaluation equals the request, and loading begins at
            // evaluation, so there is no warm-up.
            var stock = BacktestDataRangePlan.Create(new DataSeriesParamsViewModel { Instrument = TestStore.Stock("AAPL") }, new DateTime(2025, 3, 10), new DateTime(2025, 3, 12));
            Assert.Equal((stock.RequestedStart, stock.RequestedEnd), (stock.EvaluationStart, stock.EvaluationEnd));
            Assert.Equal(stock.EvaluationStart, stock.HistoricalLoadStart);
            // A null series is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => BacktestDataRangePlan.Create(null!, DateTime.Today, DateTime.Today));
        }
    }

    public class BacktestHistoricalDataTests : IDisposable
    {
        /// <summary>
        /// A weekday at 10:00, so the stock ranges below are plain minutes of one day.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2025, 3, 12, 10, 0, 0);
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it, so each test gets its own
        /// symbol and Dispose deletes only that symbol's folders.
        /// </summary>
        private readonly string _symbol = TestStore.NewSymbol();

        public void Dispose() => TestStore.Delete(_symbol);

        /// <summary>
        /// A minute series of this test's stock from start to end; minutes defaults to 1.
        /// </summary>
        private DataSeriesParams Series(DateTime start, DateTime end, int minutes = 1) => new DataSeriesParams
        {
            Instrument = TestStore.Stock(_symbol), DataSeriesValue = minutes, PeriodStart = start, PeriodEnd = end
        };

        [Fact]
        public async Task LoadAsync_UsesTheStoredBarsFirst_TrimsToTheRange_AndFingerprintsThem()
        {
            // The provider's three bars differ from the store's, and its request list staying
            // empty shows that the store alone answered.
            var connection = new ProviderConnection(TestStore.Closes(Day, 1, 2, 3));
            // The store holds ten bars from 09:55 with closes 1 to 10, under this connection's
            // provider name.
            TestStore.WriteMinuteBars(connection.DataProvider, _symbol, TestStore.Closes(Day.AddMinutes(-5), 1, 2, 3, 4, 5, 6, 7, 8, 9, 10));
            var series = Series(Day.Date, Day.Date.AddDays(1).AddTicks(-1));
            // Moving the start to 09:57 drops the first two stored bars: 09:57 to 10:04 gives
            // closes 3 to 10, eight bars, with LoadedEnd at 10:05, the close of the 10:04 bar.
            series.PeriodStart = Day.AddMinutes(-3);
            var messages = new List<string>();
            var loader = new BacktestHistoricalDataLoader();
            loader.RaiseMessageEvent += (_, e) => messages.Add(e.Message);
            // PreferCachedHistoricalData is set, and the assertions expect the result to come from
            // the store alone.
            var request = new BacktestHistoricalDataRequest { DataCalcContext = new DataCalcContext(series, connection), DataSeriesParams = series, PreferCachedHistoricalData = true };

            var result = await loader.LoadAsync(request, CancellationToken.None);

            Assert.Empty(connection.Provider.Requests);
            Assert.Equal("Backtest", result.Source);
            Assert.Equal(new double[] { 3, 4, 5, 6, 7, 8, 9, 10 }, result.Candles.Select(c => c.C));
            Assert.Equal((8, 8, Day.AddMinutes(-3), Day.AddMinutes(5)), (result.RawHistoricalCount, result.CandleCount, result.LoadedStart, result.LoadedEnd));
            Assert.True(result.HasCompleteRequestedCoverage);
            // The fingerprint is a 64-character string. It repeats for an identical request and
            // changes when only the start moves by one minute.
            Assert.Equal(64, result.Fingerprint.Length);
            Assert.Contains(messages, m => m.StartsWith("Reading stored data of " + _symbol));
            Assert.Equal(result.Fingerprint, (await loader.LoadAsync(request, CancellationToken.None)).Fingerprint);

            // The request holds this same series object, so changing its PeriodStart changes what
            // the next LoadAsync loads.
            series.PeriodStart = Day.AddMinutes(-2);
            Assert.NotEqual(result.Fingerprint, (await loader.LoadAsync(request, CancellationToken.None)).Fingerprint);
        }

        [Fact]
        public async Task LoadAsync_AsksTheProviderForWhatTheStoreLacks_StoresIt_AndWarnsOfShortCoverage()
        {
            // Midnight at the start of a week; the series spans ten days from it.
            var start = new DateTime(2025, 3, 3);
            // The provider holds two bars at midnight four days later, with closes 20 and 21.
            var provided = TestStore.Closes(start.AddDays(4), 20, 21);
            var connection = new ProviderConnection(provided);
            // The store holds only two minutes, 10:00 and 10:01 on the first day, with closes 1
            // and 2.
            TestStore.WriteMinuteBars(connection.DataProvider, _symbol, TestStore.Closes(start.AddHours(10), 1, 2));
            var series = Series(start, start.AddDays(10).AddTicks(-1));
            var loader = new BacktestHistoricalDataLoader();
            var request = new BacktestHistoricalDataRequest { DataCalcContext = new DataCalcContext(series, connection), DataSeriesParams = series, PreferCachedHistoricalData = true };

            var result = await loader.LoadAsync(request, CancellationToken.None);

            // The stored bars cover 2 minutes of 10 days: the cache is not reused, the provider is
            // asked for the ranges before them (through the end of its last minute) and from the
            // last (it may have been stored while it formed), and the 4 days loaded are still short.
            Assert.Equal(new[] { (start, start.AddHours(10).AddTicks(-1)), (start.AddHours(10).AddMinutes(1), series.PeriodEnd) }, connection.Provider.Requests);
            // Stored and provided closes come back merged in time order.
            Assert.Equal(new double[] { 1, 2, 20, 21 }, result.Candles.Select(c => c.C));
            // The warning sets the requested span in days against the span actually loaded.
            Assert.Equal("Requested 10 days but loaded 4 days", result.LoadedDataWarning);
            Assert.False(result.HasCompleteRequestedCoverage);
            // A result short of its requested coverage is marked as not reusable later.
            Assert.False(BacktestHistoricalDataLoader.CanReuseCachedData(result));

            // Reading the series back through HistoricalDataManager is expected to return the
            // provider's two bars beside the two stored ones.
            var stored = await new HistoricalDataManager(new DataCalcContext(series, connection)).GetData(series, CancellationToken.None, true, false, false);
            Assert.Equal(new double?[] { 1, 2, 20, 21 }, stored.Select(c => c.Close));
        }

        [Fact]
        public async Task GetData_MakesLongerBarsFromStoredMinutes_RepairsGapsFromTheProvider_AndTheProviderWinsOnlyWithContinuityRepair()
        {
            // Ten minutes from 10:00 with closes 1 to 10; removing three from index 5 leaves a gap
            // at 10:05, 10:06 and 10:07. The bars were built before the removal, so 10:08 still
            // opens at 8, the close of the removed 10:07 bar.
            var stored = TestStore.Closes(Day, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10);
            stored.RemoveRange(5, 3);
            // The provider's minutes have closes 101 to 110, so any bar it supplied stands out by
            // its value.
            var connection = new ProviderConnection(TestStore.Closes(Day, 101, 102, 103, 104, 105, 106, 107, 108, 109, 110));
            TestStore.WriteMinuteBars(connection.DataProvider, _symbol, stored);
            var context = new DataCalcContext(Series(Day, Day.AddMinutes(9)), connection);

            // The first five-minute bar combines the stored minutes 10:00 to 10:04: it opens at 1
            // (the first bar opens at its own close), its high is 5.5 from the 10:04 bar, its low
            // 0.5 from the 10:00 bar, and it closes at 5.
            var fives = await new HistoricalDataManager(context).GetData(Series(Day, Day.AddMinutes(9), 5), CancellationToken.None, true, false, false);
            // 10:05 to 10:07 are missing, so the second bar opens at 10:08's open.
            Assert.Equal(new[] { (Day, 1d, 5.5, 0.5, 5d), (Day.AddMinutes(5), 8d, 10.5, 7.5, 10d) },
                fives.Select(c => (c.Time, c.Open!.Value, c.High!.Value, c.Low!.Value, c.Close!.Value)));
            // With this call's flags the gap is left as it is and the provider receives no
            // request.
            Assert.Empty(connection.Provider.Requests);

            // With continuity repair off and the second flag set, only the missing 10:05 to 10:07
            // range is requested, and the provider's 106 to 108 fill it between the stored closes.
            var keepStored = new HistoricalDataManager(context) { EnableProviderContinuityRepair = false };
            var repaired = await keepStored.GetData(Series(Day, Day.AddMinutes(9)), CancellationToken.None, true, true, false);
            Assert.Equal((Day.AddMinutes(5), Day.AddMinutes(7)), Assert.Single(connection.Provider.Requests));
            Assert.Equal(new double?[] { 1, 2, 3, 4, 5, 106, 107, 108, 9, 10 }, repaired.Select(c => c.Close));

            // With the third flag set and continuity repair on by default, the provider's bars
            // replace the stored ones throughout. The later store-first read also returns 101 to
            // 110, so they were written over the stored minutes.
            var providerWins = await new HistoricalDataManager(context).GetData(Series(Day, Day.AddMinutes(9)), CancellationToken.None, false, false, true);
            Assert.Equal(Enumerable.Range(101, 10).Select(v => (double?)v), providerWins.Select(c => c.Close));
            Assert.Equal(providerWins.Select(c => c.Close), (await new HistoricalDataManager(context).GetData(Series(Day, Day.AddMinutes(9)), CancellationToken.None, true, false, false)).Select(c => c.Close));
        }

        [Theory]
        [InlineData("2025-03-07 18:00", "2025-03-09 18:00", true)]   // Friday after the close: the Sunday open counts
        [InlineData("2025-03-08 12:00", "2025-03-09 18:30", true)]
        [InlineData("2025-03-08 12:00", "2025-03-09 20:00", false)]  // past the open plus one hour
        [InlineData("2025-03-05 12:00", "2025-03-07 12:00", false)]  // mid-week: no closure to explain it
        public void RithmicCacheStart_IsCoveredWhenDataResumesAtTheNextSessionOpen(string requested, string loaded, bool covered)
        {
            // The tolerance is one hour past the resuming session's open. Data resuming at 18:00
            // or 18:30 covers a weekend request, 20:00 does not, and a midweek gap is never
            // covered.
            Assert.Equal(covered, HistoricalDataManager.IsRithmicCacheStartCovered(DateTime.Parse(requested), DateTime.Parse(loaded), TimeSpan.FromHours(1)));
        }

        [Theory]
        [InlineData("2025-03-09 12:00", "2025-03-07 16:30", true)]   // Sunday before the open: the Friday close counts
        [InlineData("2025-03-08 23:00", "2025-03-07 15:00", false)]
        [InlineData("2025-03-06 12:00", "2025-03-04 12:00", false)]
        public void RithmicCacheEnd_IsCoveredWhenDataReachesTheLastSessionClose(string requested, string loaded, bool covered)
        {
            // This mirrors the start rule with the same one-hour tolerance: data ending at 16:30
            // Friday covers a Sunday request, but data ending at 15:00 Friday or a midweek gap
            // does not.
            Assert.Equal(covered, HistoricalDataManager.IsRithmicCacheEndCovered(DateTime.Parse(requested), DateTime.Parse(loaded), TimeSpan.FromHours(1)));
        }
    }

    /// <summary>
    /// Backtests run as the program runs them: through the session's backtest connection over
    /// bars stored for it, holding the strategy runtime.
    /// </summary>
    [Collection("Session")]
    public class BacktestRunTests : IDisposable
    {
        /// <summary>
        /// A weekday at 10:00; Run always backtests that one calendar day.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2025, 3, 12, 10, 0, 0);
        // Closes over which SMA(2) crosses above SMA(4) on bar 5, below on bar 9, above on bar 12.
        private static readonly double[] CrossCloses = { 10, 10, 10, 10, 12, 14, 15, 13, 11, 9, 10, 12, 14, 15, 15 };
        /// <summary>
        /// Prices that dip to 97 and recover. With the half-point wicks, a bar's low sits half a
        /// point below its lower end, which decides which of the script's buy limits fill.
        /// </summary>
        private static readonly double[] CancelChangeCloses = { 100, 100, 100, 99, 98, 97, 98, 100, 101, 102 };
        private readonly string _symbol = TestStore.NewSymbol();

        /// <summary>
        /// The fixture is taken only so that xUnit creates it for the collection; the constructor
        /// uses nothing from it.
        /// </summary>
        public BacktestRunTests(SessionFixture fixture)
        {
        }

        public void Dispose()
        {
            // Clears any time zone a theory set, so later tests in the collection run without it.
            TestHome.SetTimeZone(null);
            TestStore.Delete(_symbol);
        }

        private DataSeriesParamsViewModel Series(HistoricalFillModel fillModel = HistoricalFillModel.OhlcStopFirst, Instrument instrument = null) => new DataSeriesParamsViewModel
        {
            Symbol = _symbol, Instrument = instrument ?? TestStore.Stock(_symbol), HistoricalFillModel = fillModel
        };

        /// <summary>
        /// Runs from the day's midnight to the same date. A runner passed in carries capital,
        /// commission or margin settings; otherwise a default runner is used.
        /// </summary>
        private async Task<BacktestResult> Run(StrategyBase strategy, DataSeriesParamsViewModel series, BacktestRunner runner = null)
        {
            runner ??= new BacktestRunner();
            return await runner.RunAsync(strategy, series, Day.Date, Day.Date);
        }

        /// <summary>
        /// Imports the symbol's ticks of the dates as Data > Import historical tick file does, with minute and day bars.
        /// </summary>
        private async Task Import(string dates, params string[] lines)
        {
            // Makes sure the session's backtest connection exists; its provider id and connection
            // id are passed to the importer.
            var backtest = Session.Instance.EnsureBacktestConnection();
            // The symbol and date range go into the file name before ".Last.txt". Each line holds
            // date and time, price and volume, separated by semicolons.
            var file = Path.Combine(Path.GetTempPath(), $"{_symbol} {dates}.Last.txt");
            File.WriteAllLines(file, lines);
            // The importer is also asked to generate minute and day bars, which the extra-series
            // tests read.
            await new HistoricalTickDataImporter().ImportTickDataAutoAsync(file, "Historical Data", backtest.DataProviderId, backtest.Id, generateMinuteBars: true, generateDayBars: true);
            File.Delete(file);
        }

        [Fact]
        public async Task SmaCrossover_TradesAtTheNextBarsOpen_WithProfitCumulativeProfitAndEquityFigures()
        {
            // Minute bars built by Closes. Bar numbers count from 1, and bar n opens at the close
            // of bar n - 1, so a market order placed on a bar fills at that bar's close.
            TestStore.WriteMinuteBars("Historical Data", _symbol, TestStore.Closes(Day, CrossCloses));
            var strategy = new SmaCross();

            // The flat 0.5 commission appears once per trade, as each trade's Commission shows
            // below.
            var result = await Run(strategy, Series(), new BacktestRunner { StartingCapital = 1000, Commission = new FlatCommission(0.5) });

            // The run used the session's backtest connection, the same instance that
            // EnsureBacktestConnection returns.
            Assert.Same(Session.Instance.EnsureBacktestConnection(), result.Context.Connection);
            Assert.Equal(15, result.Context.Candles.Count);
            // The long signal on bar 5 fills on bar 6 at its open of 12. The short signal on bar 9
            // reverses at bar 10's open of 11, and the signal on bar 12 reverses back at 12. Each
            // trade loses 1 point plus 0.5 commission: -1.5 each, -3 cumulative, equity 998.5 then
            // 997.
            Assert.Equal(new[]
            {
                (MarketPosition.Long, 6, 12d, 10, 11d, -1.5, -1.5, 998.5),
                (MarketPosition.Short, 10, 11d, 13, 12d, -1.5, -3d, 997d)
            }, result.Trades.Select(t => (t.MarketPosition, t.EntryBar, t.EntryPrice, t.ExitBar, t.ExitPrice, t.Profit, t.CumProfit, t.AccountEquity)));
            // Exit time is the exit bar's open; for example, bar 10 opens at 10:09.
            Assert.All(result.Trades, t => Assert.Equal((0.5, true, "OhlcStopFirst", Day.AddMinutes(t.ExitBar - 1)), (t.Commission, t.IsClosed, t.HistoricalFillModel, t.ExitTime)));
            // The last entry never closes, so the strategy ends long.
            Assert.Equal(MarketPosition.Long, strategy.LastPosition.MarketPosition);

            // Still long 1 from 12 at the last close of 15: 997 + 3. The lowest equity is short 1
            // from 11 at the close of 12 after the first loss (998.5 - 1); margin is the notional.
            Assert.Equal((1000d, 1000d, 997.5), (strategy.BacktestStartingCapital, strategy.BacktestEquity, strategy.BacktestMinEquity));
            // One equity point per bar; the last is stamped at the close of the fifteenth bar,
            // 10:15.
            Assert.Equal(15, strategy.BacktestEquityCurve.Count);
            Assert.Equal((Day.AddMinutes(15), 1000d), (strategy.BacktestEquityCurve[^1].Time, strategy.BacktestEquityCurve[^1].Equity));
            Assert.Equal(strategy.BacktestEquityCurve.Min(p => p.Equity), strategy.BacktestMinEquity);
            // Used margin is the open long's entry notional of 12, so free margin is 1000 - 12 =
            // 988. The lowest free margin, 986.5, fits the 997.5 equity low less the short's entry
            // notional of 11.
            Assert.Equal((12d, 12d, 988d, 986.5), (strategy.BacktestUsedMargin, strategy.BacktestMaxUsedMargin, strategy.BacktestFreeMargin, strategy.BacktestMinFreeMargin));
        }

        [Fact]
        public async Task RangeSeries_IsBuiltByTheRangeBuilderFromTheStoredMinutes()
        {
            // Closes step by half a point from 100 up to 101, down to 99 and back to 99.5.
            TestStore.WriteMinuteBars("Historical Data", _symbol, TestStore.Closes(Day, 100, 100.5, 101, 100.5, 100, 99.5, 99, 99.5));
            var series = Series();
            series.BarType = BarType.Range;
            series.DataSeriesValue = 4;   // four ticks of 0.25: a bar closes once its closes span a point

            var result = await Run(new AddOnce(), series);

            // The bars follow only the closes, not the minute bars' wicks: 100 to 101, 101 to 100,
            // 100 to 99, and a last, unfinished bar from 99 to 99.5.
            Assert.Equal(new[] { (100d, 101d, 100d, 101d), (101, 101, 100, 100), (100, 100, 99, 99), (99, 99.5, 99, 99.5) },
                result.Context.Candles.Select(c => (c.O, c.H, c.L, c.C)));
        }

        [Fact]
        public async Task HeikenAshiSeries_IsBuiltFromTheStoredMinutesMadeIntoBarsOfItsLength()
        {
            // Closes rise to 105 and fall back to 101, making two five-minute bars.
            TestStore.WriteMinuteBars("Historical Data", _symbol, TestStore.Closes(Day, 100, 101, 102, 103, 104, 105, 104, 103, 102, 101));
            var series = Series();
            series.BarType = BarType.HeikenAshi;
            series.DataSeriesValue = 5;

            var result = await Run(new AddOnce(), series);

            // Five-minute bars (100, 104.5, 99.5, 104) and (104, 105.5, 100.5, 101) made Heiken Ashi,
            // as the chart builds them: closes (100 + 104.5 + 99.5 + 104) / 4 and 411 / 4, opens
            // (100 + 104) / 2 and (102 + 102) / 2.
            Assert.Equal(new[] { (Day, 102d, 104.5d, 99.5d, 102d), (Day.AddMinutes(5), 102, 105.5, 100.5, 102.75) },
                result.Context.Candles.Select(c => (c.t, c.O, c.H, c.L, c.C)));
        }

        [Fact]
        public async Task SdkStrategy_IsFilledThroughItsHost_AndReadsTheBacktestBalance()
        {
            TestStore.WriteMinuteBars("Historical Data", _symbol, TestStore.Closes(Day, CrossCloses));
            var host = new BuySellHost();

            // Starting capital is 1000 with no commission, so the balance moves with price alone.
            var result = await Run(host, Series(), new BacktestRunner { StartingCapital = 1000 });

            var trade = Assert.Single(result.Trades);
            // The script's index counts from 0. Its buy at index 3 fills at index 4's open of 10,
            // reported as entry bar 5. Its sell at index 6 fills at index 7's open of 15, bar 8.
            // Profit is 5.
            Assert.Equal((MarketPosition.Long, 5, 10d, 8, 15d, 5d), (trade.MarketPosition, trade.EntryBar, trade.EntryPrice, trade.ExitBar, trade.ExitPrice, trade.Profit));
            // The script's own context sees the position flat after the sell.
            Assert.False(host.Script.Ctx.Position.IsLong);
            Assert.Equal(1004f, host.Script.Balances[5]);   // long from 10 at the close of 14
            // By index 7 the exit at that bar's open of 15 has filled, so the balance holds the
            // realized 1005 even though the bar closes at 13.
            Assert.Equal(1005f, host.Script.Balances[7]);
        }

        [Fact]
        public async Task ScriptOrders_CancelAndChangeTheStrategysOwnOrders_AndIgnoreAnUnknownId_InABacktest()
        {
            TestStore.WriteMinuteBars("Historical Data", _symbol, TestStore.Closes(Day, CancelChangeCloses));
            var strategy = new CancelChangeTwoSeries();

            await Run(strategy, Series());

            // The 98.5 buy would fill on bar 4, the 90 buy never; changed to 2 at 97.5 it fills on bar 5.
            Assert.Equal(OrderState.Cancelled, strategy.Cancelled.OrderState);
            // The changed order keeps its identity; at 2 lots and 97.5 it fills on bar 5, which
            // opens at 99 and closes at 98 with a low of 97.5.
            Assert.Equal((OrderState.Filled, 2d, 97.5), (strategy.Changed.OrderState, strategy.Changed.FilledQuantity, strategy.Changed.FillPrice));
            // The 200 buy stop is never reached, so it is still working on bar 8, where
            // CancelStrategyWorking cancels it.
            Assert.Equal(OrderState.Cancelled, strategy.LeftWorking.OrderState);
            // Only the changed order filled, so the position is long 2 at its price.
            Assert.Equal((MarketPosition.Long, 2d, 97.5), (strategy.LastPosition.MarketPosition, strategy.LastPosition.Quantity, strategy.LastPosition.AverageEntryPrice));
        }

        [Fact]
        public async Task AddDataSeries_LoadsTheExtraSeriesFromTheBacktestConnection_AndRunsItsBars()
        {
            TestStore.WriteMinuteBars("Historical Data", _symbol, TestStore.Closes(Day, CancelChangeCloses));
            var strategy = new CancelChangeTwoSeries();

            var result = await Run(strategy, Series());

            // Five-minute bars made from the stored minutes, 10:00 and 10:05.
            var extra = Assert.Single(result.Context.ExtraDataSeries);
            // 98 and 102 are the closes of the last minutes of the 10:00 and 10:05 slots, the
            // fifth and tenth stored bars.
            Assert.Equal(new[] { 98d, 102 }, extra.Candles.Select(c => c.C));
            // Every series the strategy asked for was loaded; none is left pending.
            Assert.Empty(result.Context.PendingDataSeries);
            // OnBarUpdate ran once for each extra-series bar, with BarsInProgress 1.
            Assert.Equal(2, strategy.ExtraBars);
        }

        [Fact]
        public async Task AddDataSeries_OfAnImportedSecondSymbol_GivesThatSymbolsBars()
        {
            // A second unique symbol; it is deleted in the finally block because Dispose removes
            // only _symbol.
            var second = TestStore.NewSymbol();
            TestStore.WriteMinuteBars("Historical Data", _symbol, TestStore.Closes(Day, 10, 11, 12));
            TestStore.WriteMinuteBars("Historical Data", second, TestStore.Closes(Day, 50, 51, 52));
            try
            {
                var result = await Run(new OtherSymbolSeries(second), Series());

                // The extra series carries the second symbol's own closes, 50 to 52, not the main
                // symbol's.
                Assert.Equal(new[] { 50d, 51, 52 }, Assert.Single(result.Context.ExtraDataSeries).Candles.Select(c => c.C));
            }
            finally
            {
                TestStore.Delete(second);
            }
        }

        [Fact]
        public async Task AddDataSeries_OfTwoDays_IsMadeFromTheDayBarsThatTheImportMakesFromTicks()
        {
            // Ticks over four days. Each line's last field is the volume, and the day bars sum it.
            await Import("20250303-20250306",
                "20250303 100000;100;1", "20250303 110000;105;2", "20250304 100000;103;1", "20250305 100000;104;1", "20250305 110000;109;1", "20250306 100000;107;3");

            // The first two-day slot takes 100, 105 and 103, with volumes 1 + 2 + 1 = 4. The
            // second takes 104, 109 and 107, with volumes 1 + 1 + 3 = 5.
            var result = await new BacktestRunner().RunAsync(new TwoDaySeries(), Series(), new DateTime(2025, 3, 3), new DateTime(2025, 3, 6));

            // Two-day slots open on 3 and 5 March.
            Assert.Equal(new[] { (new DateTime(2025, 3, 3), 100d, 105d, 100d, 103d, 4d), (new DateTime(2025, 3, 5), 104d, 109d, 104d, 107d, 5d) },
                Assert.Single(result.Context.ExtraDataSeries).Candles.Select(c => (c.t, c.O, c.H, c.L, c.C, c.V)));
        }

        [Fact]
        public async Task AddDataSeries_OfAWeekAndAMonth_AreMadeFromTheDayBarsThatTheImportMakesFromTicks()
        {
            // 1 September 2025 is a Monday.
            await Import("20250901-20251001", "20250901 100000;100;1", "20250903 110000;105;2", "20250908 100000;103;1", "20251001 100000;104;1");

            // The first week takes 100 and 105 (volumes 1 and 2, total 3). The week opening on the
            // month's last Monday holds only the next month's first tick, 104. The first month
            // takes three ticks, volume 4.
            var result = await new BacktestRunner().RunAsync(new WeekAndMonthSeries(), Series(), new DateTime(2025, 9, 1), new DateTime(2025, 10, 1));

            // Weeks open on Mondays (1, 8 and 29 September), months on the 1st.
            Assert.Equal(new[] { (new DateTime(2025, 9, 1), 100d, 105d, 100d, 105d, 3d), (new DateTime(2025, 9, 8), 103, 103, 103, 103, 1), (new DateTime(2025, 9, 29), 104, 104, 104, 104, 1) },
                result.Context.ExtraDataSeries[0].Candles.Select(c => (c.t, c.O, c.H, c.L, c.C, c.V)));
            // Extra series keep the order of the AddDataSeries calls: index 0 is the week and
            // index 1 the month.
            Assert.Equal(new[] { (new DateTime(2025, 9, 1), 100d, 105d, 100d, 103d, 4d), (new DateTime(2025, 10, 1), 104, 104, 104, 104, 1) },
                result.Context.ExtraDataSeries[1].Candles.Select(c => (c.t, c.O, c.H, c.L, c.C, c.V)));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("America/New_York")]
        [InlineData("Asia/Tokyo")]
        public async Task ImportedTicks_AreTheDaysTickSeriesInABacktest_AndPlayOnAPlaybackChart_InAnyTimeZone(string zone)
        {
            // The importer names each tick's day file by its time taken as local, made UTC: in New York 5 March's ticks
            // from 19:00 on are in the file of the 6th, in Tokyo those before 09:00 in the file of the 4th.
            TestHome.SetTimeZone(zone);
            // Eight ticks of volume 1, from late on the day before to the day after. In every time
            // zone the middle day's series must hold the same five ticks, whichever day file the
            // importer put them in.
            await Import("20250304-20250306", "20250304 233000;99;1", "20250305 003000;100;1", "20250305 100000;101;1", "20250305 193000;102;1",
                "20250305 210000;103;1", "20250305 233000;104;1", "20250306 003000;105;1", "20250306 100000;106;1");
            var day = new DateTime(2025, 3, 5);
            // Expected ticks as (time, close); the last two fall on the next day, at 00:30 and
            // 10:00.
            var ticks = new[] { (day.AddMinutes(30), 100d), (day.AddHours(10), 101), (day.AddHours(19.5), 102), (day.AddHours(21), 103), (day.AddHours(23.5), 104), (day.AddHours(24.5), 105), (day.AddHours(34), 106) };

            // A backtest of the 1-tick series over 5 March: the day's five ticks.
            var series = Series();
            // A tick series gives one candle per tick, so candles compare directly with the ticks.
            series.DataSeriesType = DataSeriesType.Tick;
            // Runs over the middle day only.
            var result = await new BacktestRunner().RunAsync(new AddOnce(), series, day, day);
            Assert.Equal(ticks.Take(5), result.Context.Candles.Select(c => (c.t, c.C)));

            // A playback 1-minute chart opened at 22:00 holds the ticks up to then; Go to date 6 March 10:30 plays the rest.
            var playback = Session.Instance.EnsurePlaybackConnection();
            // The replay moment is set before the chart opens, so its history holds only the ticks
            // up to 22:00: four of them.
            playback.GoToDate(day.AddHours(22));
            // The period spans two days, so the next day's ticks belong to the chart once they are
            // played.
            var chart = await PlaybackTests.OpenChart(playback, new DataSeriesParams { Instrument = TestStore.Stock(_symbol), PeriodStart = day, PeriodEnd = day.AddDays(2).AddTicks(-1) });
            var candles = chart.DataCalcContext.Candles;
            Assert.Equal(ticks.Take(4), candles.Select(c => (c.t, c.C)));
            playback.GoToDate(day.AddHours(34.5));
            // Playback delivers ticks in the background, so the test polls up to 250 times every
            // 20 ms, about five seconds, until all seven candles exist.
            for (var i = 0; i < 250 && candles.Count < 7; i++)
                await Task.Delay(20);
            Assert.Equal(ticks, candles.Select(c => (c.t, c.C)));
            chart.Close();
            // The playback connection is removed from the session's list so later session tests
            // start without it.
            Session.Instance.ConfiguredConnections.Remove(playback);
        }

        [Theory]
        [InlineData(HistoricalFillModel.OhlcStopFirst, 95, 5)]     // Open-Low-High-Close reaches the target first
        [InlineData(HistoricalFillModel.OhlcVirtualPath, 105, -5)] // both paths tried; the stop is worse for the short
        public async Task StopAndTargetInOneBar_FillByTheFillModel_AndMarkTheTradeAmbiguous(HistoricalFillModel fillModel, double exit, double profit)
        {
            // Bar 2 opens at 100, where the short fills. Bar 3 spans 94 to 106 and so reaches both
            // the 95 target and the 105 stop.
            TestStore.WriteMinuteBars("Historical Data", _symbol, TestStore.Bars(Day, (100, 100.5, 99.5, 100), (100, 101, 99, 100), (100, 106, 94, 100), (100, 101, 99, 100)));
            var strategy = new BracketShort();

            // The series carries this case's fill model.
            var result = await Run(strategy, Series(fillModel));

            var trade = Assert.Single(result.Trades);
            Assert.Equal((MarketPosition.Short, 2, 100d, 3, exit, profit, true), (trade.MarketPosition, trade.EntryBar, trade.EntryPrice, trade.ExitBar, trade.ExitPrice, trade.Profit, trade.IntrabarAmbiguous));
            Assert.Equal(fillModel.ToString(), trade.HistoricalFillModel);
            var record = Assert.Single(result.Diagnostics);
            // The record is stamped at bar 3's open, 10:02, with bar number 3.
            Assert.Equal((Day.AddMinutes(2), 3, "IntrabarAmbiguity"), (record.Time, record.BarIndex, record.Category));
            Assert.Contains("O-L-H-C: Profit target @ 95; O-H-L-C: Stop loss @ 105", record.Detail);
            // After the exit neither bracket order is left working.
            Assert.All(strategy.GetOrders(TradeSourceType.Historical), order => Assert.NotEqual(OrderState.Working, order.OrderState));
        }

        [Fact]
        public async Task StopsAndLimitsThatTheOpenGapsThrough_FillAtTheOpen_AndUnambiguousBarsAreNotRecorded()
        {
            // Bar 3 opens at 90, below the long's 95 stop. Bar 4 opens at the 90 limit. Bar 5
            // opens at 112, above the 110 stop. Each bar reaches only one level, so no bar is
            // ambiguous.
            TestStore.WriteMinuteBars("Historical Data", _symbol, TestStore.Bars(Day, (100, 100.5, 99.5, 100), (100, 101, 99, 100), (90, 91, 89, 90), (90, 91, 89, 90), (112, 113, 111, 112)));
            var strategy = new GapTester();

            var result = await Run(strategy, Series(HistoricalFillModel.OhlcVirtualPath));

            // Long from 100 stopped at the gap open 90; then short from the 90 limit (its bar
            // opened at 90) covered by a 110 stop at the gap open 112.
            Assert.Equal(new[] { (2, 100d, 3, 90d, -10d), (4, 90d, 5, 112d, -22d) }, result.Trades.Select(t => (t.EntryBar, t.EntryPrice, t.ExitBar, t.ExitPrice, t.Profit)));
            Assert.All(result.Trades, t => Assert.False(t.IntrabarAmbiguous));
            Assert.Empty(result.Diagnostics);
        }

        [Theory]
        [InlineData(BacktestMarginMode.Cross, true, 5000d)]      // account equity 6000 falls to the 5000 maintenance at 4980
        [InlineData(BacktestMarginMode.Isolated, false, 5250d)]  // the posted 5000 would only run out at 4900
        public async Task Margin_RejectsAnEntryPastTheFreeMargin_AndLiquidatesByTheMarginMode(BacktestMarginMode mode, bool liquidated, double equity)
        {
            // A fixed futures symbol rather than a per-test one, so its folders are deleted before
            // the run as well as after.
            var future = new Instrument { Symbol = "ESM7", Type = "Future" };
            var symbol = future.Symbol!;
            TestStore.Delete(symbol);
            try
            {
                // Three flat bars at 5000, then a bar whose 4975 low passes the cross-mode
                // liquidation price of 4980 but stays above the isolated mode's 4900.
                TestStore.WriteMinuteBars("Historical Data", symbol, TestStore.Bars(Day, (5000, 5001, 4999, 5000), (5000, 5001, 4999, 5000), (5000, 5001, 4999, 5000), (4990, 4992, 4975, 4985)));
                // AddOnce enters long on bars 1 and 2; the second entry would need another 5000 of
                // margin.
                var strategy = new AddOnce();
                // Capital of 6000 covers one contract's 5000 margin and leaves 1000 free, too
                // little for the second entry.
                var runner = new BacktestRunner { StartingCapital = 6000, MarginPerContract = 5000, MarginMode = mode };

                var result = await runner.RunAsync(strategy, Series(instrument: future), Day.Date, Day.Date);

                Assert.Equal(1, strategy.BacktestMarginRejectedOrders);
                // The second historical order is the rejected one.
                Assert.Equal(OrderState.Rejected, strategy.GetOrders(TradeSourceType.Historical)[1].OrderState);
                // In both modes the most margin ever used is one contract's 5000.
                Assert.Equal((5000d, equity), (strategy.BacktestMaxUsedMargin, strategy.BacktestEquity));
                if (liquidated)
                {
                    var trade = Assert.Single(result.Trades);
                    Assert.Equal((4980d, -1000d, true), (trade.ExitPrice, trade.Profit, trade.Liquidated));
                    // After liquidation the position is flat: no margin is used, and free margin
                    // equals the remaining 5000 equity.
                    Assert.Equal((0d, 5000d, 5000d), (strategy.BacktestUsedMargin, strategy.BacktestFreeMargin, strategy.BacktestMinEquity));
                }
                else
                {
                    Assert.Empty(result.Trades);
                    // Still open at the 4985 close: equity of 5250 less the 5000 posted leaves 250
                    // free, which is also the lowest free margin reached.
                    Assert.Equal((5000d, 250d, 250d), (strategy.BacktestUsedMargin, strategy.BacktestFreeMargin, strategy.BacktestMinFreeMargin));
                }
            }
            finally
            {
                TestStore.Delete(symbol);
            }
        }

        [Fact]
        public async Task ARunWhileAnotherHoldsTheStrategyRuntime_IsRefused()
        {
            // Holds the shared run coordinator in live mode, so the backtest that follows must be
            // refused.
            Assert.True(GalteVan.Core.Controllers.StrategyRunCoordinator.Instance.TryStart(this, GalteVan.Core.Controllers.StrategyRunMode.Live, "Live", out var lease, out _));
            try
            {
                // The refusal's message names the mode holding the runtime.
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(new SmaCross(), Series()));
                Assert.Contains("Live", error.Message);
            }
            finally
            {
                // The lease is completed in finally, so the coordinator is free for other tests
                // even when an assertion fails.
                lease.Complete();
            }
        }

        [Fact]
        public async Task AuditOfABacktest_CarriesItsTradesMarginAndFillModel()
        {
            TestStore.WriteMinuteBars("Historical Data", _symbol, TestStore.Closes(Day, CrossCloses));
            var strategy = new SmaCross();
            // No commission this time, and the virtual-path fill model.
            var result = await Run(strategy, Series(HistoricalFillModel.OhlcVirtualPath), new BacktestRunner { StartingCapital = 1000 });

            var report = StrategyAuditReportBuilder.FromStrategy("Backtest", strategy, result.Trades);

            Assert.Equal(StrategyAuditStatus.Warning, report.Status);
            // Two trades each losing one point: net -2 and no winners. The fill model appears
            // under its display name.
            Assert.Equal((2, -2d, 0d, "OHLC virtual path", _symbol), (report.Trades, report.NetProfit, report.WinPercent, report.HistoricalFillModel, report.Symbol));
            // The minimum equity of 998: after the first loss leaves 999, the short from 11 stands
            // at a close of 12.
            Assert.Equal((1000d, 998d), ((double)report.Metadata["backtestStartingCapital"], report.MinEquity));
            Assert.Contains("Only 2 closed trades. Treat this result as low confidence.", report.Warnings);
            Assert.Contains("Commission is zero. Confirm the test used realistic costs.", report.Warnings);
            // Few trades and zero commission are warnings, not failures, which gives the Warning
            // status.
            Assert.Empty(report.Failures);
        }

        private sealed class FlatCommission : GalteVan.Core.DataCalc.Commissions.Commission
        {
            private readonly double _amount;

            public FlatCommission(double amount) => _amount = amount;

            /// <summary>
            /// Returns the same amount for every trade, whatever its size or price.
            /// </summary>
            public override double GetCommission(Trade trade) => _amount;
        }

        public sealed class SmaCross : StrategyBase
        {
            /// <summary>
            /// Averages Close over the bars barsAgo to barsAgo + period - 1 back from the current
            /// bar, so Sma(4, 1) reads back as far as Close[4].
            /// </summary>
            private double Sma(int period, int barsAgo) => Enumerable.Range(barsAgo, period).Average(i => Close[i]);

            public override void OnBarUpdate()
            {
                // Before bar 5 there is no Close[4], so nothing is evaluated.
                if (CurrentBar < 5)
                    return;

                // A cross compares the previous bar's averages with this bar's. An entry against
                // an open position reverses it, which is how the short trade ends.
                if (Sma(2, 1) <= Sma(4, 1) && Sma(2, 0) > Sma(4, 0))
                    EnterLong(1);
                if (Sma(2, 1) >= Sma(4, 1) && Sma(2, 0) < Sma(4, 0))
                    EnterShort(1);
            }
        }

        private sealed class BracketShort : StrategyBase
        {
            public override void OnBarUpdate()
            {
                // Acts only on bar 1, so there is a single entry, and it fills on bar 2.
                if (CurrentBar != 1)
                    return;

                // The stop and target are set under an empty signal name before the entry.
                SetStopLoss("", 105);
                SetProfitTarget("", 95);
                EnterShort(1);
            }
        }

        private sealed class GapTester : StrategyBase
        {
            public override void OnBarUpdate()
            {
                if (CurrentBar == 1)
                {
                    // The stop is tied to the "Long" entry by signal name and set before the
                    // entry.
                    SetStopLoss("Long", 95);
                    EnterLong(1, "Long");
                }
                else if (CurrentBar == 3)
                {
                    SetStopLoss("Short", 110);
                    // A sell-short limit at 90 for one contract under the signal name "Short",
                    // which the 110 stop set just above refers to.
                    SubmitOrder(0, OrderAction.SellShort, OrderType.Limit, 1, 90, 0, null, "Short");
                }
            }
        }

        private sealed class AddOnce : StrategyBase
        {
            public override void OnBarUpdate()
            {
                // Sends a long entry on each of bars 1 and 2; the margin test expects the second
                // to be rejected.
                if (CurrentBar <= 2)
                    EnterLong(1);
            }
        }

        /// <summary>
        /// Through the script API: two buy limits and a buy stop on bar 1; on bar 2 the first is
        /// cancelled, an unknown id changed (ignored) and the second changed, on bar 8 what still
        /// works is cancelled. It asks for a five-minute series and counts that series' bars.
        /// </summary>
        private sealed class CancelChangeTwoSeries : StrategyBase
        {
            public Order Cancelled { get; private set; }
            public Order Changed { get; private set; }
            public Order LeftWorking { get; private set; }
            public int ExtraBars { get; private set; }

            /// <summary>
            /// Extra series are requested when the state reaches Configured, and the run loads them
            /// before any bar is processed.
            /// </summary>
            public override void OnStateChanged()
            {
                if (State == State.Configured)
                    AddDataSeries(DataSeriesType.Minute, 5, "");
            }

            public override void OnBarUpdate()
            {
                // BarsInProgress 1 is the extra five-minute series; any other call is for the main
                // series.
                if (BarsInProgress == 1)
                    ExtraBars++;
                else if (CurrentBar == 1)
                {
                    // All three orders go through the script API on bar 1 and are kept so the test
                    // can read their final state.
                    Cancelled = Ctx.Orders.BuyLimit(1, 98.5);
                    Changed = Ctx.Orders.BuyLimit(1, 90);
                    LeftWorking = Ctx.Orders.BuyStop(1, 200);
                }
                else if (CurrentBar == 2)
                {
                    Ctx.Orders.Cancel(Cancelled.Guid);
                    // An id that names no order is ignored: no exception is thrown and no order
                    // changes.
                    Ctx.Orders.Change("no such order", quantity: 3);
                    // Changes the quantity and price of the same order object, found by its Guid.
                    Ctx.Orders.Change(Changed.Guid, quantity: 2, limitPrice: 97.5);
                }
                else if (CurrentBar == 8)
                    Ctx.Orders.CancelStrategyWorking();
            }
        }

        private sealed class WeekAndMonthSeries : StrategyBase
        {
            public override void OnStateChanged()
            {
                if (State == State.Configured)
                {
                    // The week is added first, then the month, and their ExtraDataSeries indexes
                    // follow this order.
                    AddDataSeries(DataSeriesType.Week, 1, "");
                    AddDataSeries(DataSeriesType.Month, 1, "");
                }
            }

            public override void OnBarUpdate()
            {
            }
        }

        private sealed class TwoDaySeries : StrategyBase
        {
            public override void OnStateChanged()
            {
                // An empty symbol gives the main series' own symbol, as the extra closes in the
                // other tests show.
                if (State == State.Configured)
                    AddDataSeries(DataSeriesType.Day, 2, "");
            }

            public override void OnBarUpdate()
            {
            }
        }

        private sealed class OtherSymbolSeries : StrategyBase
        {
            private readonly string _other;

            public OtherSymbolSeries(string other) => _other = other;

            public override void OnStateChanged()
            {
                // Names another stored symbol instead of the main one.
                if (State == State.Configured)
                    AddDataSeries(DataSeriesType.Minute, 1, _other);
            }

            public override void OnBarUpdate()
            {
            }
        }

        public sealed class BuySellSdk : GalteVan.SDK.StrategyBase
        {
            public List<float> Balances { get; } = new();

            /// <summary>
            /// Called once per bar with an index counted from 0. The balance is recorded before
            /// this bar's orders, so Balances[i] is the balance as bar i is reached.
            /// </summary>
            public override void OnBar(int index)
            {
                Balances.Add(Ctx.Risk.AccountBalance);
                if (index == 3)
                    BuyMarket(1);
                if (index == 6)
                    SellMarket(1);
            }
        }

        public sealed class BuySellHost : SdkStrategyHost<BuySellSdk>
        {
            /// <summary>
            /// Exposes the host's Sdk instance so the test can read the script's balances and
            /// position.
            /// </summary>
            public BuySellSdk Script => Sdk;
        }
    }

    public class PerformanceMetricTests
    {
        /// <summary>
        /// A closed trade with only the fields the daily equity calculation reads.
        /// </summary>
        private static Trade Closed(DateTime entry, DateTime exit, double profit) =>
            new Trade { EntryTime = entry, ExitTime = exit, Profit = profit, IsClosed = true };

        [Fact]
        public void DailyReturnsFromTrades_GiveSharpeAndSortino_OverEveryCalendarDay()
        {
            var day = new DateTime(2025, 1, 1, 10, 0, 0);
            // From 10:00 on the first day: +100 closed the same day, -55 closed on the third day,
            // an open trade that never closes, and a null entry. Only the two closed trades count.
            var trades = new ITrade[]
            {
                Closed(day, day.AddHours(2), 100),
                Closed(day.AddDays(1), day.AddDays(2), -55),
                new Trade { EntryTime = day, ExitTime = DateTime.MaxValue, Profit = 999 },
                null!
            };

            // From 1000, equity is taken at the end of each calendar day: 1100, 1100 and 1045,
            // including the day with no exit.
            var daily = PerformanceMetricCalculator.BuildDailyEquityReturns(trades, null, null, 1000);

            Assert.Equal(new[] { 1000d, 1100, 1100, 1045 }, daily.EquityByDay);
            // Returns are day over day: 100/1000 = 0.1, then 0, then -55/1100 = -0.05.
            Assert.Equal(new[] { 0.1, 0, -0.05 }, daily.Returns.Select(r => Math.Round(r, 10)));
            // The mean is 0.05/3 and the sample standard deviation sqrt(0.011667/2) = 0.07638;
            // their ratio of 0.2182 times sqrt(365) gives 4.169.
            Assert.Equal(4.169047, PerformanceMetricCalculator.CalculateAnnualizedSharpe(daily.Returns), 5);
            // The downside deviation uses only the -0.05 but divides by all three returns:
            // sqrt(0.0025/3) = 0.02887; 0.016667/0.02887 × sqrt(365) = 11.03.
            Assert.Equal(11.030261, PerformanceMetricCalculator.CalculateAnnualizedSortino(daily.Returns), 5);
            // Returns without spread give 0 instead of a division by zero.
            Assert.Equal(0, PerformanceMetricCalculator.CalculateAnnualizedSharpe(new[] { 0.01, 0.01 }));
            // With no negative return there is no downside deviation, and the result is again 0.
            Assert.Equal(0, PerformanceMetricCalculator.CalculateAnnualizedSortino(new[] { 0.01, 0.02 }));
            // Zero starting capital returns the shared Empty series.
            Assert.Same(DailyReturnSeries.Empty, PerformanceMetricCalculator.BuildDailyEquityReturns(trades, null, null, 0));
        }

        [Fact]
        public void EquityCurve_GivesDailyClosingReturnsAndTheDeepestLongestDrawdown()
        {
            var day = new DateTime(2025, 1, 1);
            // Points on day 0, twice on day 1 (1100, then 1200 at 05:00), none on day 2, then one
            // each on days 3 to 6; the last is -5.
            var curve = new[]
            {
                new EquityCurvePoint(day, 1000), new EquityCurvePoint(day.AddDays(1), 1100), new EquityCurvePoint(day.AddDays(1).AddHours(5), 1200),
                new EquityCurvePoint(day.AddDays(3), 900), new EquityCurvePoint(day.AddDays(4), 1300), new EquityCurvePoint(day.AddDays(5), 1250),
                new EquityCurvePoint(day.AddDays(6), -5)
            };

            var daily = PerformanceMetricCalculator.BuildDailyEquityReturns(curve, null, null);
            // The last point of each day counts, days without a point are skipped, and the
            // non-positive -5 is dropped.
            Assert.Equal(new[] { 1000d, 1200, 900, 1300, 1250 }, daily.EquityByDay);
            // 1200/1000 - 1 = 0.2 and 900/1200 - 1 = -0.25.
            Assert.Equal(new[] { 0.2, -0.25 }, daily.Returns.Take(2).Select(r => Math.Round(r, 10)));

            var drawdown = PerformanceMetricCalculator.CalculateEquityDrawdown(curve, null, null);
            // The deepest fall is 1200 to 900: -300, or -25 percent. The 1.7917 days are the 43
            // hours from the 05:00 peak on day 1 to the trough on day 3. Six points remain once -5
            // is dropped.
            Assert.Equal((-300d, -25d, 1.7917, 6), (drawdown.MaxDrawdown, drawdown.MaxDrawdownPercent, Math.Round(drawdown.MaxDrawdownDays, 4), drawdown.PointCount));
            Assert.True(drawdown.HasDrawdown);
            // A single point cannot show a drawdown, so the result is marked unavailable.
            Assert.False(PerformanceMetricCalculator.CalculateEquityDrawdown(curve.Take(1), null, null).IsAvailable);
        }
    }

    public class StrategyAuditTests
    {
        /// <summary>
        /// The trades step in 40-day strides from this 10:00 start.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2020, 1, 1, 10, 0, 0);

        /// <summary>
        /// Trades 40 days apart over about 1,560 days: first the losses of -10, then the wins of +10.
        /// </summary>
        private static List<ITrade> Trades(int count, int wins, double commission = 1) =>
            Enumerable.Range(0, count).Select(i => (ITrade)new Trade
            {
                // Trade i enters 40·i days after Start and exits a day later. Its exit bar is two
                // past its entry bar, so it is not a same-bar trade. The last `wins` trades are
                // the winners.
                EntryTime = Start.AddDays(40 * i), ExitTime = Start.AddDays(40 * i + 1), EntryBar = 10 * i + 1, ExitBar = 10 * i + 3,
                Profit = i < count - wins ? -10 : 10,
                Commission = commission, IsClosed = true
            }).ToList();

        /// <summary>
        /// Every audit here uses the same names and a starting capital of 10000, so only the trades
        /// differ.
        /// </summary>
        private static StrategyAuditReport Audit(IEnumerable<ITrade> trades) =>
            StrategyAuditReportBuilder.FromTrades("Test", "Strategy", "1", "guid", "ES", "1 Minute", trades, startingCapital: 10000);

        [Fact]
        public void ManyProfitableCostedTrades_OverYears_Pass_WithANarrowConfidenceRange()
        {
            // 36 wins and 4 losses of 10: net 360 - 40 = 320, profit factor 360/40 = 9, win rate
            // 90 percent, commission 40 × 1.
            var report = Audit(Trades(40, 36));

            Assert.Equal(StrategyAuditStatus.Passed, report.Status);
            Assert.Empty(report.Warnings);
            Assert.Equal((40, 320d, 9d, 90d, 40d), (report.Trades, report.NetProfit, report.ProfitFactor!.Value, report.WinPercent, report.Commission));
            // Daily returns are counted over calendar days, so the span gives more than 1500 of
            // them.
            Assert.True(report.DailyReturnCount > 1500);
            Assert.InRange(report.DailySharpe!.Value, 0.5, 10);
            Assert.InRange(report.SharpeConfidenceHigh!.Value - report.SharpeConfidenceLow!.Value, 1, 2);
            Assert.True(report.SharpeConfidenceLow < report.DailySharpe && report.DailySharpe < report.SharpeConfidenceHigh);
            // Trades that carry no fill model are reported under OHLC stop-first.
            Assert.Equal("OHLC stop-first", report.HistoricalFillModel);
            Assert.StartsWith("Passed: 40 trades, PF 9", report.Summary);
        }

        [Fact]
        public void SelectionBias_DeflatesTheSharpe_AndRobustnessBelowHalfWarnsAsSpiky()
        {
            var report = Audit(Trades(40, 36));

            // A single trial has no selection to correct for, so nothing is recorded.
            StrategyAuditReportBuilder.ApplySelectionBias(report, 1);
            Assert.Null(report.SelectionTrials);
            StrategyAuditReportBuilder.ApplySelectionBias(report, 100);
            // About z 2.5 times the noise Sharpe sqrt(365 / days).
            var noise = 2.5 * Math.Sqrt(365d / report.DailyReturnCount);
            Assert.Equal(100, report.SelectionTrials);
            // The deflation must fall within one percent of that noise; with about 1560 daily
            // returns it is roughly 2.5 × sqrt(365/1560), about 1.2.
            Assert.InRange(report.DailySharpe!.Value - report.DeflatedSharpe!.Value, noise * 0.99, noise * 1.01);
            // A deflated Sharpe on its own does not lower the status.
            Assert.Equal(StrategyAuditStatus.Passed, report.Status);

            // A plateau score of 0.3 is below one half; the metadata is carried into the report.
            StrategyAuditReportBuilder.ApplyRobustness(report, 0.3, null, new Dictionary<string, object> { ["neighbours"] = 4 });
            Assert.Equal(("Spiky", 0.3, 4), (report.RobustnessClassification, report.PlateauScore!.Value, (int)report.Metadata["neighbours"]));
            Assert.Equal(StrategyAuditStatus.Warning, report.Status);
            Assert.Contains("Robustness score is below 50%.", report.Warnings);
            Assert.Contains("Optimizer result is classified as spiky. Neighboring parameter values did not hold up.", report.Warnings);
        }

        [Fact]
        public void LosingOrCostlessOrSameBarResults_WarnOrFail()
        {
            // 20 wins and 20 losses net 0 with profit factor 1, which fails both rules.
            var losing = Audit(Trades(40, 20));
            Assert.Equal(StrategyAuditStatus.Failed, losing.Status);
            Assert.Contains("Profit factor is below 1.05.", losing.Failures);
            Assert.Contains("Net profit is not positive.", losing.Failures);

            // Five winning trades without commission, each made same-bar, ambiguous and
            // liquidated, so that every related count reaches 5.
            var sameBar = Trades(5, 5, commission: 0).Cast<Trade>().ToList();
            sameBar.ForEach(trade => { trade.ExitBar = trade.EntryBar; trade.IntrabarAmbiguous = true; trade.Liquidated = true; });
            var report = Audit(sameBar);
            Assert.Equal(StrategyAuditStatus.Warning, report.Status);
            // All five same-bar trades won, so the same-bar win rate is 100.
            Assert.Equal((5, 100d, 5, 5), (report.SameBarTradeCount, report.SameBarWinPercent!.Value, report.AmbiguousIntrabarCount!.Value, report.LiquidationCount));
            Assert.Contains("Commission is zero. Confirm the test used realistic costs.", report.Warnings);
            Assert.Contains("5 trades touched both stop and target inside the same historical OHLC bar. GalteVan used OHLC stop-first ordering.", report.Warnings);

            // A report with no trades at all fails.
            Assert.Equal(StrategyAuditStatus.Failed, Audit(Array.Empty<ITrade>()).Status);
        }
    }

    public class TradeExportTests : IDisposable
    {
        /// <summary>
        /// A unique temporary folder per test instance; Dispose deletes it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "GalteVanExportTests", Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        [Fact]
        public void Write_PutsOneRowPerTradeWithTheNetCumulativeProfit_IntoAFileNamedFromTheStrategy()
        {
            var entry = new DateTime(2025, 3, 12, 10, 0, 0);
            var trades = new ITrade[]
            {
                new Trade { Id = 1, MarketPosition = MarketPosition.Long, ExitQuantity = 2, EntryTime = entry, EntryBar = 3, EntryPrice = 100.25, ExitTime = entry.AddMinutes(5), ExitBar = 8, ExitPrice = 101, Commission = 0.5, Profit = 1, HistoricalFillModel = "OhlcVirtualPath", IntrabarAmbiguous = true },
                null!,
                new Trade { Id = 2, MarketPosition = MarketPosition.Short, ExitQuantity = 1, EntryTime = entry.AddMinutes(6), EntryBar = 9, EntryPrice = 101, ExitTime = entry.AddMinutes(7), ExitBar = 10, ExitPrice = 103.5, Commission = 0.5, Profit = -3, Liquidated = true }
            };

            // The time stamps the file name, and the strategy name is cut down to a lower-case,
            // hyphenated stem without its parenthesised parameters.
            var path = TradeExportWriter.Write(_folder, "SMA Cross (2, 4)", trades, new DateTime(2025, 3, 12, 18, 30, 5));

            Assert.Equal(Path.Combine(_folder, "sma-cross-trades-20250312-183005.csv"), path);
            // The null trade is skipped. Profit is taken as already net, so the cumulative column
            // runs 1, then 1 - 3 = -2, with commission not taken off again. A missing fill model
            // leaves its column empty; the flags print as yes or no.
            Assert.Equal(new[]
            {
                "Trade,Market position,Quantity,Entry time,Entry bar,Entry price,Exit time,Exit bar,Exit price,Commission,Profit,Net cumulative profit,Fill model,Intrabar ambiguous,Liquidated",
                "1,Long,2,2025-03-12 10:00:00,3,100.25,2025-03-12 10:05:00,8,101,0.5,1,1,OhlcVirtualPath,yes,no",
                "2,Short,1,2025-03-12 10:06:00,9,101,2025-03-12 10:07:00,10,103.5,0.5,-3,-2,,no,yes"
            }, File.ReadAllLines(path));
            // A name made only of parameters leaves no stem, so the file falls back to
            // "strategy-performance".
            Assert.EndsWith("strategy-performance-trades-20250312-183005.csv", TradeExportWriter.Write(_folder, "(only parameters)", Array.Empty<ITrade>(), new DateTime(2025, 3, 12, 18, 30, 5)));
        }
    }

    [Collection("Session")]
    public class PlaybackTests : IDisposable
    {
        /// <summary>
        /// A weekday at 10:00, as in the run tests.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2025, 3, 12, 10, 0, 0);
        private readonly string _symbol = TestStore.NewSymbol("PB");

        public void Dispose() => TestStore.Delete(_symbol);

        /// <summary>
        /// A tick is a candle with all four prices equal and volume 1, opening and closing at the
        /// same instant.
        /// </summary>
        private static IHistoricalCandle Tick(DateTime time, double price) =>
            new StoredCandle { Symbol = "test", Time = time, EventTime = time, CloseTime = time, Open = price, High = price, Low = price, Close = price, Volume = 1, IsClosed = true };

        [Fact]
        public async Task StoredTicks_PlayAsALiveFeedFromTheCurrentDate_AndGoToDateMovesTheReplay()
        {
            // Ticks at 10:00:10, 10:00:50, 10:01:10 and 10:02:10, and one a day later at 10:00:05.
            TestStore.WriteTicks(_symbol, new[]
            {
                Tick(Day.AddSeconds(10), 100), Tick(Day.AddSeconds(50), 101), Tick(Day.AddSeconds(70), 99), Tick(Day.AddSeconds(130), 102),
                Tick(Day.AddDays(1).AddSeconds(5), 110)
            });
            // A playback connection of its own rather than the session's, so the test drives it
            // directly with AdvanceTo.
            var playback = new PlaybackConnection();
            var series = new DataSeriesParams { Instrument = TestStore.Stock(_symbol) };
            var context = new DataCalcContext(series, playback);
            var played = new List<PlaybackEventArgs>();
            playback.TicksPlayed += (_, e) => played.Add(e);
            // Ticks played by the client are queued into the context; ProcessTicks below turns
            // them into candles.
            playback.Client.SubscribeToLive(context.GetLiveRequest(null), (_, ticks) => context.AddLiveTicks(ticks));

            // Go to date, as GoToDateWindow sets it, then play two minutes on.
            playback.Playback.CurrentDate = Day;
            // From 10:00 to 10:02, three ticks play in one batch; the 10:02:10 tick is still
            // ahead.
            playback.AdvanceTo(Day.AddMinutes(2));
            // The candles change only once the queued ticks are processed.
            await context.ProcessTicks(CancellationToken.None);

            Assert.Equal(Day.AddMinutes(2), playback.Playback.CurrentDate);
            // The 10:00 bar takes 100, then 101; the 10:01 bar takes 99.
            Assert.Equal(new[] { (Day, 100d, 101d, 101d), (Day.AddMinutes(1), 99d, 99d, 99d) }, context.Candles.Select(c => (c.t, c.O, c.H, c.C)));
            var batch = Assert.Single(played);
            Assert.Equal((_symbol, 3), (batch.Symbol, batch.Ticks.Count()));
            Assert.All(batch.Ticks, tick => Assert.False(tick.IsAggVolume));

            // Advancing to a moment before the current date plays nothing, so no new batch
            // arrives.
            playback.AdvanceTo(Day.AddMinutes(1));
            Assert.Single(played);

            // Setting the date to the next day skips the unplayed 10:02:10 tick; the following
            // minute plays only 110.
            playback.Playback.CurrentDate = Day.AddDays(1);
            playback.AdvanceTo(Day.AddDays(1).AddMinutes(1));
            Assert.Equal(new[] { 110d }, played[^1].Ticks.Select(t => t.C));
        }

        /// <summary>
        /// Opens a chart as MainWindow.OpenChart does: history from a connection that serves it (a
        /// week or month chart's from the open of the bar its start falls in), calculated, then followed live (as ChartWindow does); with a strategy, then put on it as
        /// the chart window's Add strategy does.
        /// </summary>
        internal static async Task<Chart.Classes.Chart> OpenChart(ConnectionBase connection, DataSeriesParams parameters, StrategyBase strategy = null)
        {
            // The context is bound to the connection so that Open can follow it live.
            var context = new DataCalcContext(parameters, connection);
            // History loads only when the connection serves it and has a client; otherwise the
            // chart starts empty and is only calculated and opened.
            if (connection is IDataProvider provider && connection.Client != null)
            {
                // The client builds the request from RangeStart to PeriodEnd, and each returned
                // candle is mapped through Session.MapHistoricalCandle.
                var request = connection.Client.GetHistoricalDataRequest(parameters, HistoricalDataManager.RangeStart(parameters, parameters.PeriodStart), parameters.PeriodEnd);
                context.LoadCandles((await provider.GetHistoricalData(request)).Select(Session.MapHistoricalCandle));
            }

            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            chart.Open();
            // A strategy is added only after the chart is open, through the same steps as the
            // chart window.
            if (strategy != null)
            {
                await ChartWindowSteps.AddStrategy(chart, strategy);
            }

            return chart;
        }

        /// <summary>
        /// ToList takes a snapshot, so a comparison is not disturbed by ticks the replay adds in
        /// the meantime.
        /// </summary>
        private static IEnumerable<(DateTime, double, double, double, double, double)> Bars(IEnumerable<ICandle> candles) =>
            candles.Select(c => (c.t, c.O, c.H, c.L, c.C, c.V)).ToList();

        [Fact]
        public async Task GoToDate_OnTheSessionsPlaybackConnection_AdvancesAChartOnIt_AChartOpenedThenHoldsTheTicksUpToThatDate_AndBackAndForthKeepsTheVolumes()
        {
            // Ticks of 100 at 10:00:10, 99 at 10:01:10, 101 at 10:01:50 and 102 at 10:02:10.
            TestStore.WriteTicks(_symbol, new[] { Tick(Day.AddSeconds(10), 100), Tick(Day.AddSeconds(70), 99), Tick(Day.AddSeconds(110), 101), Tick(Day.AddSeconds(130), 102) });
            // The session's own playback connection; it is added to ConfiguredConnections and
            // removed again at the end.
            var playback = Session.Instance.EnsurePlaybackConnection();
            Assert.Contains(playback, Session.Instance.ConfiguredConnections);
            var parameters = new DataSeriesParams { Instrument = TestStore.Stock(_symbol), PeriodStart = Day.Date, PeriodEnd = Day.Date.AddDays(1).AddTicks(-1) };
            // Opened before any GoToDate; the replay then moves to 10:00 and 10:01:30, so the
            // first two ticks play into it.
            var chart = await OpenChart(playback, parameters);
            var context = chart.DataCalcContext;
            playback.GoToDate(Day);
            playback.GoToDate(Day.AddSeconds(90));
            // Waits until both the 10:00 and 10:01 bars exist.
            for (var i = 0; i < 250 && context.Candles.Count < 2; i++)
                await Task.Delay(20);

            // A chart opened now holds the ticks up to 10:01:30 (100 at 10:00:10, 99 at 10:01:10).
            var late = await OpenChart(playback, parameters);
            Assert.Equal(new[] { (Day, 100d, 100d, 100d, 100d, 1d), (Day.AddMinutes(1), 99d, 99d, 99d, 99d, 1d) }, Bars(late.DataCalcContext.Candles));

            // At 10:02, the 101 from 10:01:50 joins the 10:01 bar, whose volume becomes 2.
            playback.GoToDate(Day.AddMinutes(2));
            for (var i = 0; i < 250 && context.Candles[1].V < 2; i++)
                await Task.Delay(20);
            Assert.Equal(new[] { (Day, 100d), (Day.AddMinutes(1), 101d) }, context.Candles.Select(c => (c.t, c.C)));

            // Back a minute (nothing played), then on: only what lies after 10:02 is played.
            playback.GoToDate(Day.AddMinutes(1));
            playback.GoToDate(Day.AddMinutes(3));
            for (var i = 0; i < 250 && (context.Candles.Count < 3 || late.DataCalcContext.Candles.Count < 3); i++)
                await Task.Delay(20);
            // The 102 from 10:02:10 makes a third bar of volume 1, and 101 was not played twice
            // despite the step back.
            Assert.Equal(new[] { 1d, 2, 1 }, context.Candles.Select(c => c.V));
            // The chart opened mid-replay ends with the same bars as the chart that saw the whole
            // replay.
            Assert.Equal(Bars(context.Candles), Bars(late.DataCalcContext.Candles));
            chart.Close();
            late.Close();
            // Other session tests count the configured connections.
            Session.Instance.ConfiguredConnections.Remove(playback);
        }

        [Fact]
        public async Task WeekAndMonthCharts_OnPlayback_AreOneBarAPeriod_FromMondayAndThe1st_AcrossGoToDate()
        {
            // 100 on Friday 7 March, 101 on Monday 10 March, then on Wednesday 12 March 104 at 10:00:10, 99 at 10:01:10, 103 at 10:02:10
            // and 102 at 10:03:10; 105 and 106 on Monday 17 and Tuesday 18 March, 107 and 108 on Tuesday 1 and Wednesday 2 April.
            TestStore.WriteTicks(_symbol, new[]
            {
                Tick(Day.AddDays(-5), 100), Tick(Day.AddDays(-2), 101), Tick(Day.AddSeconds(10), 104), Tick(Day.AddSeconds(70), 99),
                Tick(Day.AddSeconds(130), 103), Tick(Day.AddSeconds(190), 102), Tick(Day.AddDays(5), 105), Tick(Day.AddDays(6), 106),
                Tick(Day.AddDays(20), 107), Tick(Day.AddDays(21), 108)
            });
            var playback = Session.Instance.EnsurePlaybackConnection();
            playback.GoToDate(Day.AddSeconds(90));
            // The week chart starts ten days back; its history begins at the open of the week bar
            // containing that date.
            var week = await OpenChart(playback, new DataSeriesParams { Instrument = TestStore.Stock(_symbol), DataSeriesType = DataSeriesType.Week, PeriodStart = Day.Date.AddDays(-10), PeriodEnd = Day.Date.AddDays(1) });
            var month = await OpenChart(playback, new DataSeriesParams { Instrument = TestStore.Stock(_symbol), DataSeriesType = DataSeriesType.Month, PeriodStart = Day.Date.AddDays(-10), PeriodEnd = Day.Date.AddDays(1) });
            var (weeks, months) = (week.DataCalcContext.Candles, month.DataCalcContext.Candles);
            // This week's Monday is two days before Day and last week's nine; the month bar opens
            // on the 1st.
            var (thisWeek, lastWeek, march) = (Day.Date.AddDays(-2), Day.Date.AddDays(-9), new DateTime(2025, 3, 1));
            // At 10:01:30, last week holds the Friday 100, and this week holds 101, 104 and 99,
            // volume 3.
            Assert.Equal(new[] { (lastWeek, 100d, 100d, 100d, 100d, 1d), (thisWeek, 101d, 104d, 99d, 99d, 3d) }, Bars(weeks));
            // The month bar holds all four ticks played so far.
            Assert.Equal(new[] { (march, 100d, 104d, 99d, 99d, 4d) }, Bars(months));

            // On to 10:03:30: 103 and 102 go into this week's and March's bars.
            playback.GoToDate(Day.AddSeconds(210));
            // Waits for the week volume to reach 5 and the month volume to reach 6.
            for (var i = 0; i < 250 && (weeks[^1].V < 5 || months[^1].V < 6); i++)
                await Task.Delay(20);
            Assert.Equal(new[] { (lastWeek, 100d, 100d, 100d, 100d, 1d), (thisWeek, 101d, 104d, 99d, 102d, 5d) }, Bars(weeks));
            Assert.Equal(new[] { (march, 100d, 104d, 99d, 102d, 6d) }, Bars(months));

            // On to 3 April: the next weeks open on Monday 17 and 31 March, the next month on 1 April, each closing as the next opens.
            playback.GoToDate(Day.AddDays(22));
            // Waits until both latest bars close at 108, the last tick.
            for (var i = 0; i < 250 && (weeks[^1].C != 108 || months[^1].C != 108); i++)
                await Task.Delay(20);
            // The week after Day holds 105 and 106, a week without ticks makes no bar, and the
            // week starting 21 days after this week's Monday holds 107 and 108.
            Assert.Equal(new[] { (thisWeek.AddDays(7), 105d, 106d, 105d, 106d, 2d), (thisWeek.AddDays(21), 107d, 108d, 107d, 108d, 2d) }, Bars(weeks.Skip(2)));
            // Each week closes when the following Monday opens.
            Assert.Equal(new[] { thisWeek.AddDays(14), thisWeek.AddDays(28) }, weeks.Skip(2).Select(x => x.ct));
            Assert.Equal(new[] { (march, 100d, 106d, 99d, 106d, 8d), (march.AddMonths(1), 107d, 108d, 107d, 108d, 2d) }, Bars(months));
            // The second month's bar closes at the start of the month after it.
            Assert.Equal(march.AddMonths(2), months[^1].ct);
            week.Close();
            month.Close();
            Session.Instance.ConfiguredConnections.Remove(playback);
        }

        [Fact]
        public async Task AnExtraSeries_AddedOnAPlaybackChart_StartsFromTheTicksPlayedBefore_AndTheReplayGoesOnFromThere()
        {
            // Ticks at 10:00:10, 10:04:20, 10:04:40, 10:05:20, 10:06:50 and 10:08:10.
            TestStore.WriteTicks(_symbol, new[]
            {
                Tick(Day.AddSeconds(10), 100), Tick(Day.AddSeconds(260), 99), Tick(Day.AddSeconds(280), 101),
                Tick(Day.AddSeconds(320), 103), Tick(Day.AddSeconds(410), 102), Tick(Day.AddSeconds(490), 104)
            });
            // The store holds the day's minute bars too (volume 10 each).
            TestStore.WriteMinuteBars("Historical Data", _symbol, TestStore.Closes(Day, 100, 99, 99, 99, 101, 103, 102, 102, 104, 104));
            var playback = Session.Instance.EnsurePlaybackConnection();
            var chart = await OpenChart(playback, new DataSeriesParams { Instrument = TestStore.Stock(_symbol), PeriodStart = Day.Date, PeriodEnd = Day.Date.AddDays(1) });
            var context = chart.DataCalcContext;
            // The replay stands at 10:04:30, between the 99 and 101 ticks.
            playback.GoToDate(Day.AddSeconds(270));
            for (var i = 0; i < 250 && context.Candles.Count < 2; i++)
                await Task.Delay(20);

            // As the chart window adds an indicator that asks for a five-minute series: loaded, calculated, followed.
            context.AddScript(new FiveMinuteSeries());
            await context.LoadPendingDataSeriesAsync();
            context.Calculate();
            chart.Open();
            // The extra series' candle list keeps growing as the replay goes on. Its volume of 2,
            // rather than the 50 that five stored minute bars would give, shows it was built from
            // the played ticks.
            var extra = context.ExtraDataSeries[0].Candles;
            // The ticks up to 10:04:30 (100 at 10:00:10, 99 at 10:04:20), not the minute bars.
            Assert.Equal(new[] { (Day, 100d, 100d, 99d, 99d, 2d) }, Bars(extra));

            // On to 10:07: the ticks after 10:04:30 go on from there, none twice.
            playback.GoToDate(Day.AddMinutes(7));
            // Waits for a second five-minute bar with volume 2.
            for (var i = 0; i < 250 && (extra.Count < 2 || extra[1].V < 2); i++)
                await Task.Delay(20);
            // The 101 from 10:04:40 joins the 10:00 bar (volume 3), and 103 and 102 form the 10:05
            // bar; 104 at 10:08:10 lies beyond 10:07.
            Assert.Equal(new[] { (Day, 100d, 101d, 99d, 101d, 3d), (Day.AddMinutes(5), 103d, 103d, 102d, 102d, 2d) }, Bars(extra));
            chart.Close();
            Session.Instance.ConfiguredConnections.Remove(playback);
        }

        [Fact]
        public async Task AChartOpenedWithinABarAfterGoToDate_BackAndOnWithItsStrategyDetached_PlaysNothingTwice_AndTheStrategyGetsThatBarOnceClosed()
        {
            // Volume 1 each: 10:01 100, 10:03:30 101, 10:05:10 102, 10:06:05 103, 10:06:40 104, 10:07:30 105, 10:10:10 106.
            TestStore.WriteTicks(_symbol, new[]
            {
                Tick(Day.AddSeconds(60), 100), Tick(Day.AddSeconds(210), 101), Tick(Day.AddSeconds(310), 102), Tick(Day.AddSeconds(365), 103),
                Tick(Day.AddSeconds(400), 104), Tick(Day.AddSeconds(450), 105), Tick(Day.AddSeconds(610), 106)
            });
            var playback = Session.Instance.EnsurePlaybackConnection();
            // The replay stands at 10:06:20, inside the 10:06 bar, which so far holds only 103.
            playback.GoToDate(Day.AddSeconds(380));
            var chart = await OpenChart(playback, new DataSeriesParams { Instrument = TestStore.Stock(_symbol), PeriodStart = Day.Date, PeriodEnd = Day.Date.AddDays(1) });
            var context = chart.DataCalcContext;
            // As the chart window adds a strategy: its five-minute series loaded, calculated, followed.
            var strategy = new BarRecorder { FiveMinutes = true };
            await ChartWindowSteps.AddStrategy(chart, strategy);

            // Back to 10:03, the chart closed (its strategy goes on detached), then on to 10:11.
            playback.GoToDate(Day.AddMinutes(3));
            chart.Close();
            // Only 104, 105 and 106 lie after 10:06:20, and each plays once.
            playback.GoToDate(Day.AddMinutes(11));
            var extra = context.ExtraDataSeries[0].Candles;
            // Waits for six main bars, three five-minute bars, and a recorded bar at 10:07 or
            // later.
            for (var i = 0; i < 250 && (context.Candles.Count < 6 || extra.Count < 3 || strategy.Bars[^1].Time < Day.AddMinutes(7)); i++)
                await Task.Delay(20);

            Assert.Equal(new[]
            {
                (Day.AddMinutes(1), 100d, 100d, 100d, 100d, 1d), (Day.AddMinutes(3), 101d, 101d, 101d, 101d, 1d), (Day.AddMinutes(5), 102d, 102d, 102d, 102d, 1d),
                (Day.AddMinutes(6), 103d, 104d, 103d, 104d, 2d), (Day.AddMinutes(7), 105d, 105d, 105d, 105d, 1d), (Day.AddMinutes(10), 106d, 106d, 106d, 106d, 1d)
            }, Bars(context.Candles));
            // Five-minute bars: 10:00 with 100 and 101, 10:05 with 102 to 105 (volume 4), and an
            // unfinished 10:10 bar with 106.
            Assert.Equal(new[] { (Day, 100d, 101d, 100d, 101d, 2d), (Day.AddMinutes(5), 102d, 105d, 102d, 105d, 4d), (Day.AddMinutes(10), 106d, 106d, 106d, 106d, 1d) }, Bars(extra));
            // 10:06 was under way when the chart opened: the strategy gets it once, when it closes.
            Assert.Equal(new[] { (Day.AddMinutes(6), 2d), (Day.AddMinutes(7), 1d) }, strategy.Bars.Where(bar => bar.Time >= Day.AddMinutes(6)));
            // The strategy is removed from the session's strategies so it does not carry over into
            // other tests.
            Session.Instance.Strategies.Remove(strategy);
            Session.Instance.ConfiguredConnections.Remove(playback);
        }

        [Fact]
        public async Task GoToDate_PastAnExtraSeriesBarsClose_GivesTheScriptThatBarWhole_OnAChartOpenBeforeAndOneOpenedWithinIt()
        {
            // Volume 1 each: 10:04 100, 10:05:10 102, 10:06:10 104, 10:07 101, 10:08:30 99, 10:09:50 103, 10:10:30 105.
            TestStore.WriteTicks(_symbol, new[]
            {
                Tick(Day.AddSeconds(240), 100), Tick(Day.AddSeconds(310), 102), Tick(Day.AddSeconds(370), 104), Tick(Day.AddSeconds(420), 101),
                Tick(Day.AddSeconds(510), 99), Tick(Day.AddSeconds(590), 103), Tick(Day.AddSeconds(630), 105)
            });
            var playback = Session.Instance.EnsurePlaybackConnection();
            var charts = new List<Chart.Classes.Chart>();
            var strategies = new List<BarRecorder>();
            // A chart opened at 10:06:20, another at 10:07:30, each with the recorder; then on to 10:11 in one step.
            foreach (var time in new[] { Day.AddSeconds(380), Day.AddSeconds(450) })
            {
                // Each chart opens at its own replay moment, first 10:06:20, then 10:07:30.
                playback.GoToDate(time);
                strategies.Add(new BarRecorder { FiveMinutes = true });
                charts.Add(await OpenChart(playback, new DataSeriesParams { Instrument = TestStore.Stock(_symbol), PeriodStart = Day.Date, PeriodEnd = Day.Date.AddDays(1) }, strategies[^1]));
            }

            // A single step to 10:11 passes 10:10, the close of the 10:05 bar, for both charts.
            playback.GoToDate(Day.AddMinutes(11));
            // Waits until every recorder has a five-minute bar from 10:05 on.
            for (var i = 0; i < 250 && strategies.Any(strategy => strategy.FiveMinuteBars.All(bar => bar.Time < Day.AddMinutes(5))); i++)
                await Task.Delay(20);

            // The five-minute 10:05 bar holds 102, 104, 101, 99 and 103.
            foreach (var strategy in strategies)
                Assert.Equal(new[] { (Day.AddMinutes(5), 102d, 104d, 99d, 103d, 5d) }, strategy.FiveMinuteBars.Where(bar => bar.Time >= Day.AddMinutes(5)));
            charts.ForEach(chart => chart.Close());
            strategies.ForEach(strategy => Session.Instance.Strategies.Remove(strategy));
            Session.Instance.ConfiguredConnections.Remove(playback);
        }

        [Fact]
        public async Task AChartOfAnEarlierDay_OpenedAfterGoToDateToTheNextDay_GivesTheScriptItsLastBar()
        {
            // 10:00:10 100, 10:01:10 99, 10:01:40 101; the replay stands at 10:02:30 the next day.
            TestStore.WriteTicks(_symbol, new[] { Tick(Day.AddSeconds(10), 100), Tick(Day.AddSeconds(70), 99), Tick(Day.AddSeconds(100), 101) });
            var playback = Session.Instance.EnsurePlaybackConnection();
            // The replay stands on the next day, so the whole earlier day is history.
            playback.GoToDate(Day.AddDays(1).AddSeconds(150));
            var strategy = new BarRecorder();
            // The recorder is added through OpenChart once the chart is open.
            var chart = await OpenChart(playback, new DataSeriesParams { Instrument = TestStore.Stock(_symbol), PeriodStart = Day.Date, PeriodEnd = Day.Date.AddDays(1).AddTicks(-1) }, strategy);

            // 10:01 closed at 10:02, before the replay moment.
            Assert.Equal(new[] { (Day, 1d), (Day.AddMinutes(1), 2d) }, strategy.Bars);
            chart.Close();
            Session.Instance.Strategies.Remove(strategy);
            Session.Instance.ConfiguredConnections.Remove(playback);
        }

        [Fact]
        public async Task AStrategyAddedToAnOpenPlaybackChart_GetsEachClosedBarOnce_AndTheBarUnderWayOnceWhenItCloses()
        {
            // Volume 1 each: 10:01 100, 10:03:30 101, 10:06:05 103, 10:06:40 104, 10:07:10 105, 10:07:50 106, 10:08:05 107.
            TestStore.WriteTicks(_symbol, new[]
            {
                Tick(Day.AddSeconds(60), 100), Tick(Day.AddSeconds(210), 101), Tick(Day.AddSeconds(365), 103), Tick(Day.AddSeconds(400), 104),
                Tick(Day.AddSeconds(430), 105), Tick(Day.AddSeconds(470), 106), Tick(Day.AddSeconds(485), 107)
            });
            var playback = Session.Instance.EnsurePlaybackConnection();
            // The chart opens at 10:06:20, and the replay then moves to 10:07:30, bringing 104 and
            // 105 live.
            playback.GoToDate(Day.AddSeconds(380));
            var chart = await OpenChart(playback, new DataSeriesParams { Instrument = TestStore.Stock(_symbol), PeriodStart = Day.Date, PeriodEnd = Day.Date.AddDays(1) });
            var context = chart.DataCalcContext;
            playback.GoToDate(Day.AddSeconds(450));
            // Waits for the bars of 10:01, 10:03, 10:06 and 10:07.
            for (var i = 0; i < 250 && context.Candles.Count < 4; i++)
                await Task.Delay(20);

            // At 10:07:30, as the chart window adds a strategy: added, its series loaded, calculated, followed.
            var strategy = new BarRecorder();
            // Added at 10:07:30, while the 10:07 bar is under way.
            await ChartWindowSteps.AddStrategy(chart, strategy);
            // At 10:08:10, 106 joins the 10:07 bar and 107 opens 10:08, which closes the 10:07
            // bar.
            playback.GoToDate(Day.AddSeconds(490));
            for (var i = 0; i < 250 && (strategy.Bars.Count == 0 || strategy.Bars[^1].Time < Day.AddMinutes(7)); i++)
                await Task.Delay(20);

            // The closed bars of 10:01, 10:03 and 10:06 (103 and 104) come once each, and the
            // 10:07 bar with 105 and 106 comes once when it closes.
            Assert.Equal(new[] { (Day.AddMinutes(1), 1d), (Day.AddMinutes(3), 1d), (Day.AddMinutes(6), 2d), (Day.AddMinutes(7), 2d) }, strategy.Bars);
            chart.Close();
            Session.Instance.Strategies.Remove(strategy);
            Session.Instance.ConfiguredConnections.Remove(playback);
        }

        private sealed class FiveMinuteSeries : IndicatorBase
        {
            public override void OnStateChanged()
            {
                // Asks for five-minute bars of the chart's own symbol once the state reaches
                // Configured.
                if (State == State.Configured)
                    AddDataSeries(DataSeriesType.Minute, 5, "");
            }
        }
    }

    /// <summary>
    /// What the chart window's Add strategy does with a chart that is open.
    /// </summary>
    internal static class ChartWindowSteps
    {
        /// <summary>
        /// The strategy is added, its series loaded, the chart calculated and its new series followed.
        /// </summary>
        internal static async Task AddStrategy(Chart.Classes.Chart chart, StrategyBase strategy)
        {
            // LoadPendingDataSeriesAsync fills the series the strategy requested when it reached
            // Configured, and the ExtraDataSeries these tests read come from it.
            chart.AddStrategy(strategy);
            await chart.DataCalcContext.LoadPendingDataSeriesAsync();
            chart.DataCalcContext.Calculate();
            chart.Open();
        }

        /// <summary>
        /// Two charts of a series that trades once a minute for twelve minutes from PeriodStart, opened
        /// as the main window's New chart... opens them (bars from the connection's history,
        /// calculated), each with a BarRecorder of a five-minute series added as the chart window adds
        /// it (that series from the connection, stored, then from the store), then closed and the
        /// recorder released: each recorder gets the twelve minutes, and the five-minute bars of the
        /// first two slots each with the minute it ends in.
        /// </summary>
        internal static async Task TwoNewChartsGiveEachFiveMinuteBarWithTheMinuteItEndsIn<T>(T connection, DataSeriesParams series) where T : IConnection, IDataProvider
        {
            // Twelve main-series entries (series 0), one for each minute from PeriodStart.
            var expected = Enumerable.Range(0, 12).Select(i => (0, series.PeriodStart.AddMinutes(i))).ToList();
            // Inserted at 9 before the insert at 4, so the second slot's bar ends up between
            // minutes 8 and 9 and the first slot's between minutes 3 and 4. Minutes 10 and 11 do
            // not complete a third slot.
            expected.Insert(9, (1, series.PeriodStart.AddMinutes(5)));
            expected.Insert(4, (1, series.PeriodStart));
            // Two opens in turn; the second must give the same order as the first.
            for (var open = 0; open < 2; open++)
            {
                var context = new DataCalcContext(series, connection);
                context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, series.PeriodStart, series.PeriodEnd))).Select(Session.MapHistoricalCandle));
                context.Calculate();
                var chart = new Chart.Classes.Chart(context);
                var script = new BarRecorder { FiveMinutes = true };
                await AddStrategy(chart, script);
                chart.Close();
                // Released before the assertion, so a failure does not leave the recorder in the
                // session.
                Session.Instance.Strategies.Remove(script);
                Assert.Equal(expected, script.Given);
            }
        }

        /// <summary>
        /// A symbol's 2-month series (slots from January) in a strategy, and a chart of chartMonths
        /// months (2 or 1). Trades, with S the 2-month slot now falls in ("11-01"): 1 @80 on the 15th
        /// of the third month before S ("15 Aug"), 2 @90 on the 10th of the month before S ("10 Oct"),
        /// 1 @95 as S opens, then 1 @100, 0.5 @104 and 1 @101 in the last seconds. A 1-day chart from
        /// the 10th of the fourth month before S ("10 Jul") and then the month chart from that day are
        /// opened as the main window opens them (the month one from the open of its bar,
        /// HistoricalDataManager.RangeStart), and the chart window adds to the 1-day chart a strategy
        /// that asks for the 2-month series, each step once the last is followed (followed); then a
        /// live 0.5 @106. The strategy's series, and a 2-month chart, hold 07-01 V1, 09-01 V2 and 11-01
        /// O95 H106 L95 C106 V4; the strategy is given 07-01 and 09-01. A 1-month chart holds 08-01 V1,
        /// 10-01 V2, then, where now is in S's second month ("12-15"), 11-01 V1 and 12-01 O100 H106 L100
        /// C106 V3, else 11-01 as the 2-month bar.
        /// </summary>
        internal static async Task TwoMonthSeriesOnAChartAndInAStrategy(ConnectionBase connection, Instrument instrument, Action<decimal, decimal, DateTime> trade, Func<Task> followed, int chartMonths = 2)
        {
            // Now, in UTC. S is the 2-month slot now falls in; the two earlier slots open four and
            // two months before it.
            var now = DateTime.UtcNow;
            var slot = HistoricalDataManager.Slot(now, TimeSpan.Zero, 2);
            var (july, september) = (slot.AddMonths(-4), slot.AddMonths(-2));
            // trade takes price, size and time: 1 at 80 on the 15th of the month after the first
            // slot opens, then 2 at 90 on the 10th of the month after the second slot opens.
            trade(80m, 1m, july.AddMonths(1).AddDays(14));
            trade(90m, 2m, september.AddMonths(1).AddDays(9));
            // One trade a second into S, then three in the last three seconds before now.
            trade(95m, 1m, slot.AddSeconds(1));
            trade(100m, 1m, now.AddSeconds(-3));
            trade(104m, 0.5m, now.AddSeconds(-2));
            trade(101m, 1m, now.AddSeconds(-1));
            var charts = new List<Chart.Classes.Chart>();
            // A 1-day chart, then a chart of chartMonths months, both from the 10th of the first
            // slot's month; after each one opens, followed is awaited.
            foreach (var (type, value) in new[] { (DataSeriesType.Day, 1), (DataSeriesType.Month, chartMonths) })
            {
                charts.Add(await PlaybackTests.OpenChart(connection, new DataSeriesParams { Instrument = instrument, DataSeriesType = type, DataSeriesValue = value, PeriodStart = july.AddDays(9), PeriodEnd = slot.AddMonths(2) }));
                await followed();
            }

            // Months = 2 makes the recorder ask for the 2-month series; that series' bars are
            // recorded in FiveMinuteBars despite the name.
            var strategy = new BarRecorder { Months = 2 };
            try
            {
                await AddStrategy(charts[0], strategy);
                await followed();
                // A live trade after the strategy is added; it must reach both monthly series.
                trade(106m, 0.5m, DateTime.UtcNow);
                var monthly = new[] { charts[1].DataCalcContext.Candles, charts[0].DataCalcContext.ExtraDataSeries[0].Candles };
                // Polls for up to ten seconds until both monthly series end at 106.
                for (var until = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < until && monthly.Any(candles => candles.LastOrDefault()?.C != 106);)
                    await Task.Delay(50);

                // The 2-month bars: the two earlier slots with one trade each (volumes 1 and 2),
                // and S with 95, 100, 104, 101 and 106, volume 1 + 1 + 0.5 + 1 + 0.5 = 4.
                var bars = new[] { (july, 80.0, 80.0, 80.0, 80.0, 1.0), (september, 90, 90, 90, 90, 2), (slot, 95, 106, 95, 106, 4) };
                // On a 1-month chart the earlier trades fall in each slot's second month. When now
                // is in S's first month, all of S's trades share one bar; otherwise S's first
                // month holds only 95 and the second the rest, 100 to 106, volume 3.
                var months = chartMonths == 2 ? bars
                    : new[] { (july.AddMonths(1), 80.0, 80.0, 80.0, 80.0, 1.0), (september.AddMonths(1), 90, 90, 90, 90, 2) }.Concat(now.Month == slot.Month ? bars[2..]
                        : new[] { (slot, 95.0, 95.0, 95.0, 95.0, 1.0), (slot.AddMonths(1), 100, 106, 100, 106, 3) }).ToArray();
                Assert.Equal(months, monthly[0].Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                Assert.Equal(bars, monthly[1].Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                // The strategy is given only the two closed 2-month bars; S is still under way.
                Assert.Equal(bars[..2], strategy.FiveMinuteBars);
            }
            finally
            {
                // Closes both charts, releases the strategy and deletes the instrument's stored
                // folders.
                charts.ForEach(chart => chart.Close());
                Session.Instance.Strategies.Remove(strategy);
                TestStore.Delete(instrument.Symbol);
            }
        }
    }

    /// <summary>
    /// Records each main-series bar it is given (OnBarClose): open time and volume, and in
    /// BarsWithState the whole bar and the state it was given in. With FiveMinutes (Months) it asks
    /// for a five-minute (Months-month) series and records each bar of it it is given, as it reads then.
    /// </summary>
    internal sealed class BarRecorder : StrategyBase
    {
        /// <summary>
        /// Main-series open time and volume, one entry per main bar given.
        /// </summary>
        public readonly List<(DateTime Time, double Volume)> Bars = new();

        public readonly List<(DateTime Time, double O, double H, double L, double C, double V)> FiveMinuteBars = new();

        public readonly List<(DateTime Time, double O, double H, double L, double C, double V, State State)> BarsWithState = new();

        /// <summary>
        /// Each bar it is given, in order: its series (0 the main one) and open time.
        /// </summary>
        public readonly List<(int Series, DateTime Time)> Given = new();

        /// <summary>
        /// Read when the state reaches Configured, so it must be set before the strategy is added.
        /// </summary>
        public bool FiveMinutes;

        /// <summary>
        /// Read at the same point; any value above 0 adds a series of that many months.
        /// </summary>
        public int Months;

        public override void OnStateChanged()
        {
            // FiveMinutes and Months are checked separately; with both set, two extra series are
            // requested.
            if (State == State.Configured && FiveMinutes)
                AddDataSeries(DataSeriesType.Minute, 5, "");
            if (State == State.Configured && Months > 0)
                AddDataSeries(DataSeriesType.Month, Months, "");
        }

        public override void OnBarUpdate()
        {
            if (BarsInProgress == 0)
            {
                Bars.Add((DateTime[0], Volume[0]));
                BarsWithState.Add((DateTime[0], Open[0], High[0], Low[0], Close[0], Volume[0], State));
            }
            else
            {
                // Api.Series(1) is the first extra series, read at the bar just given.
                var bars = Api.Series(1);
                FiveMinuteBars.Add((bars.Time[0], bars.Open[0], bars.High[0], bars.Low[0], bars.Close[0], bars.Volume[0]));
            }

            // Takes the time just recorded in this call, whichever series it was for.
            Given.Add((BarsInProgress, BarsInProgress == 0 ? Bars[^1].Time : FiveMinuteBars[^1].Time));
        }
    }
}
