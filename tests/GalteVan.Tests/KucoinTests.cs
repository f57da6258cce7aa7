/*
 * Drives the KuCoin connection end to end against a KucoinStandInServer started for each test on a
 * local port. InitializeAsync seeds that server with spot symbols, futures contracts, an API key,
 * balances and fee rates, then stores a connection row and loads it through the session. Each test
 * takes the connection through one area: connecting, listing instruments, REST and archive
 * candles, kline and trade streams, charts with scripts, market depth, order routing or fee
 * lookup. It then compares the results with the trades, books and balances it fed the server.
 * Pushes arrive asynchronously, so tests poll with Until instead of awaiting events. The session
 * singleton and the static archive base URL are shared by all tests, so DisposeAsync removes every
 * connection, account, instrument and row a test made and restores the URL.
 */
using System.Globalization;
using System.IO.Compression;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin;
using GalteVan.Core.DataProviders.Kucoin.Archive;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.Kucoin.Websockets;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.DataProviders.Storage;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Managers;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using KucoinStandIn;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace GalteVan.Tests
{
    /// <summary>
    /// The KuCoin connection against the KuCoin stand-in on a free local port: each test stores a
    /// KuCoin Connections row whose ServerName option points at the stand-in, the session loads
    /// it, and the test connects it as the main window's Connect does; the connections, accounts,
    /// instruments and rows it made are removed afterwards.
    /// </summary>
    [Collection("Session")]
    public sealed class KucoinTests : IAsyncLifetime
    {
        /// <summary>
        /// These credentials are registered on the server in InitializeAsync and also written into
        /// the connection's option rows, so the default connection authenticates. Tests that need a
        /// failing login either pass other values to NewConnection or register the key again with
        /// fewer permissions.
        /// </summary>
        private const string Key = "key-1";
        private const string Secret = "secret-1";
        private const string Passphrase = "pass-1";

        /// <summary>
        /// KucoinClient.ArchiveBaseUrl is static and is therefore seen by every connection in the
        /// process. Its value before the test is kept here so that DisposeAsync can restore it
        /// after InitializeAsync points it at the server.
        /// </summary>
        private readonly string _archiveBaseUrl = KucoinClient.ArchiveBaseUrl;
        /// <summary>
        /// Holds the ids of every Connections row this test stored. DisposeAsync uses them to find
        /// the session connections, the instrument keys that begin with "&lt;id&gt;:" and the
        /// database rows to delete.
        /// </summary>
        private readonly List<int> _rows = new();
        private KucoinStandInServer _server = null!;
        private Kucoin _kucoin = null!;

        /// <summary>
        /// The connection exposes its client through a general type, but the tests need
        /// KucoinClient members such as TimestampOffset, Message and the request builders. The cast
        /// throws if the connection was built with another client.
        /// </summary>
        private KucoinClient Client => (KucoinClient)_kucoin.Client;

        /// <summary>
        /// Runs before each test. The server must start first, because the archive URL and
        /// NewConnection both read its BaseAddress. The trailing slash is trimmed so that archive
        /// paths can be appended after a single '/'.
        /// </summary>
        public async Task InitializeAsync()
        {
            _server = await KucoinStandInServer.StartAsync();
            KucoinClient.ArchiveBaseUrl = _server.BaseAddress.ToString().TrimEnd('/');
            // BTC-USDT is tradable and ETH-USDT has trading disabled. XBTUSDTM settles in USDT,
            // XBTUSDM settles in XBT and ETHUSDCM is closed; the instrument listing test expects
            // those last two to be dropped.
            _server.AddSpotSymbol(new KucoinSpotSymbol("BTC-USDT", "BTC", "USDT", 0.1m, 0.00001m, 0.00001m, 10000m, 0.1m));
            _server.AddSpotSymbol(new KucoinSpotSymbol("ETH-USDT", "ETH", "USDT", 0.01m, 0.0001m, 0.0001m, 10000m, 0.1m, EnableTrading: false));
            _server.AddFuturesContract(new KucoinFuturesContract("XBTUSDTM", "XBT", "USDT", 0.1m, 1m, 0.001m, 100, 1000000m, 1000000m));
            _server.AddFuturesContract(new KucoinFuturesContract("XBTUSDM", "XBT", "XBT", 0.1m, 1m, 1m, 100, 1000000m, 1000000m));
            _server.AddFuturesContract(new KucoinFuturesContract("ETHUSDCM", "ETH", "USDC", 0.01m, 1m, 0.01m, 50, 1000000m, 1000000m, Status: "Closed"));
            // The key has to exist on the server before any connect, or the private checks fail.
            // The USDT spot balance of 10000 and the USDT futures balance of 5000 become the
            // scoped accounts' starting capital. The fee pairs are read back as maker and taker
            // rates by the fee test.
            _server.SetApiKey(Key, Secret, Passphrase);
            _server.SetSpotBalance("USDT", 10000m);
            _server.SetSpotBalance("BTC", 1m);
            _server.SetFuturesBalance("USDT", 5000m);
            _server.SetTradeFee("BTC-USDT", 0.0008m, 0.0009m);
            _server.SetTradeFee("XBTUSDTM", 0.0002m, 0.0006m);
            // Created last, because NewConnection writes the server's address into the ServerName
            // option.
            _kucoin = NewConnection(Key, Secret, Passphrase);
        }

        /// <summary>
        /// Cleanup order matters. Connections are disconnected while the server is still running,
        /// so their sockets close normally. The server is disposed only after all session and
        /// database traces are gone.
        /// </summary>
        public async Task DisposeAsync()
        {
            // Some theories change the zone through TestHome.SetTimeZone, and passing null resets
            // it for the next test.
            TestHome.SetTimeZone(null);
            foreach (var connection in Session.Instance.ConfiguredConnections.Where(x => _rows.Contains(x.Id)).ToList())
            {
                await connection.DisconnectAsync();
                Session.Instance.ConfiguredConnections.Remove(connection);
                // Accounts are matched by reference, because an account belongs to the exact
                // connection object that created it.
                foreach (var account in Session.Instance.Accounts.Where(x => ReferenceEquals(x.Connection, connection)).ToList())
                    Session.Instance.Accounts.Remove(account);
            }

            // Session instruments are keyed "<connection id>:<symbol>". Matching the id plus a
            // colon keeps a connection with id 1 from catching keys of id 12.
            foreach (var key in Session.Instance.Instruments.Keys.Where(key => _rows.Any(id => key.StartsWith(id + ":"))).ToList())
                Session.Instance.Instruments.TryRemove(key, out _);
            using (var context = Session.Instance.DbContextFactory.GetContext())
            {
                // Instrument rows are found through their ConnectionId and are removed in the same
                // SaveChanges as the connections.
                context.Instruments.RemoveRange(context.Instruments.Where(x => _rows.Contains(x.ConnectionId)));
                // Include loads the option rows, so they are tracked when their connections are
                // removed.
                context.Connections.RemoveRange(context.Connections.Include(x => x.Options).Where(x => _rows.Contains(x.Id)));
                context.SaveChanges();
            }

            await _server.DisposeAsync();
            // The static URL is put back only after the server is gone, so no archive request from
            // this test can reach the next test's server.
            KucoinClient.ArchiveBaseUrl = _archiveBaseUrl;
        }

        /// <summary>
        /// A KuCoin Connections row with its option rows, loaded by the session as the program does.
        /// </summary>
        private Kucoin NewConnection(string key, string secret, string passphrase, string? serverName = null)
        {
            // The "N" format gives 32 hex digits, so the name is unique. The Single lookup after
            // the reload then finds exactly this connection, even though other tests' connections
            // are loaded too.
            var name = "KuCoin " + Guid.NewGuid().ToString("N");
            using (var context = Session.Instance.DbContextFactory.GetContext())
            {
                // Single throws if the DataProviders table has no row with Code "Kucoin", or more
                // than one.
                var row = new Connection { Name = name, DataProviderId = context.DataProviders.Single(x => x.Code == "Kucoin").Id };
                // A null serverName points the connection at this test's server. Callers pass
                // other addresses for an address nothing listens on, or for a separately started
                // program.
                foreach (var (option, value) in new[] { ("ServerName", serverName ?? _server.BaseAddress.ToString()), ("APIKey", key), ("APISecret", secret), ("APIPassphrase", passphrase) })
                    row.Options.Add(new ConnectionOption { Name = option, Value = value });
                context.Connections.Add(row);
                context.SaveChanges();
                // The id exists only after SaveChanges, once the database has assigned it. It is
                // recorded before the session load, so cleanup happens even if that load fails.
                _rows.Add(row.Id);
            }

            // Reloading makes the session build connection objects from the rows. IsType fails the
            // test if the provider mapping produced something other than a Kucoin connection.
            Session.Instance.LoadConfiguredConnections();
            return Assert.IsType<Kucoin>(Session.Instance.ConfiguredConnections.Single(x => x.Name == name));
        }

        /// <summary>
        /// The instrument row the connection's instrument search stores for a KuCoin symbol; the
        /// connection's connect makes it known to the session.
        /// </summary>
        private void Store(string providerSymbol, string displaySymbol, KucoinMarketType marketType)
        {
            // Writes straight to the database, not to the session. It must therefore run after
            // _kucoin exists, because its Id is used, and before connecting. Exchanges stores the
            // market type name ("Spot" or "Futures"), the same strings the tests put in
            // Instrument.Exchanges when building requests.
            using var context = Session.Instance.DbContextFactory.GetContext();
            context.Instruments.Add(new Instrument
            {
                Symbol = displaySymbol,
                LocalSymbol = providerSymbol,
                DpId = providerSymbol,
                Type = KucoinInstrumentManager.TypeConvertTable[marketType],
                Exchanges = marketType.ToString(),
                ConnectionId = _kucoin.Id
            });
            context.SaveChanges();
        }

        /// <summary>
        /// Uses the same "&lt;connection id&gt;:&lt;display symbol&gt;" key that DisposeAsync
        /// cleans up; for a connection with id 5 the key is "5:BTCUSDT". The lookup throws if
        /// connecting has not made the instrument known.
        /// </summary>
        private Instrument Known(string displaySymbol) => Session.Instance.Instruments[$"{_kucoin.Id}:{displaySymbol}"];

        /// <summary>
        /// Expects exactly one account of this connection with the scope key. The keys used here
        /// are "kucoin:spot", "kucoin:futures:USDT" and "kucoin:futures:USDC".
        /// </summary>
        private Account ScopedAccount(string scope)
            => Session.Instance.Accounts.Single(account => ReferenceEquals(account.Connection, _kucoin) && account.ProviderScopeKey == scope);

        /// <summary>
        /// Checks the condition before the deadline, so a condition that already holds returns at
        /// once. After that it polls every 50 ms. The `what` text names the awaited event in the
        /// TimeoutException. A few callers pass a shorter limit than the 15-second default.
        /// </summary>
        private static async Task Until(Func<bool> condition, string what, int seconds = 15)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("Timed out waiting for " + what);
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Connects with private access (order routing starts) and runs the instrument search,
        /// which loads the instrument rules trading needs.
        /// </summary>
        private async Task ConnectForTrading()
        {
            // The client's Message is the assertion's failure text, so a refused private login
            // shows its reason. Instrument search runs only after connect, because it loads the
            // rules that the order preflight uses.
            await _kucoin.ConnectAsync();
            Assert.True(_kucoin.IsBrokerSupported, Client.Message);
            await _kucoin.GetInstruments();
        }

        /// <summary>
        /// The server's clock is set 90 s ahead, and the client must measure that as its timestamp
        /// offset. The 85 to 95 range allows for request latency. Spot capital equals the USDT
        /// balance alone; the 1 BTC is not added. A USDC futures account exists with 0 capital
        /// because no USDC balance was set.
        /// </summary>
        [Fact]
        public async Task Connect_SynchronizesTheClockOffset_ValidatesThePermissions_AndLoadsScopedAccounts()
        {
            _server.ClockOffset = TimeSpan.FromSeconds(90);

            await _kucoin.ConnectAsync();

            Assert.True(_kucoin.IsConnected);
            Assert.InRange(Client.TimestampOffset.TotalSeconds, 85, 95);
            Assert.True(_kucoin.PrivateCapabilities.CanTradeSpot);
            Assert.True(_kucoin.PrivateCapabilities.CanTradeFutures);
            Assert.True(_kucoin.IsBrokerSupported);
            Assert.Equal(10000, ScopedAccount("kucoin:spot").StartingCapital);
            var futures = ScopedAccount("kucoin:futures:USDT");
            Assert.Equal(5000, futures.StartingCapital);
            Assert.Equal("Futures-USDT", futures.ExternalAccountId);
            Assert.Equal(0, ScopedAccount("kucoin:futures:USDC").StartingCapital);
        }

        /// <summary>
        /// Starting and then disposing a server yields an address on which nothing listens, so the
        /// second connection's connect keeps failing. The 500 ms pause lets it start retrying
        /// before _kucoin connects. The offset must then fall within 29 to 31 s, showing that
        /// _kucoin timed only its own server-time request. Disconnecting the retrying connection
        /// lets its pending connect finish, and it stays disconnected.
        /// </summary>
        [Fact]
        public async Task Connect_WhileAnotherConnectionRetries_TimesOnlyItsOwnClockRequest()
        {
            _server.ClockOffset = TimeSpan.FromSeconds(30);
            // Nothing listens at this address: the port of a server that has stopped.
            var stopped = await KucoinStandInServer.StartAsync();
            var nowhere = stopped.BaseAddress.ToString();
            await stopped.DisposeAsync();
            var retrying = NewConnection(Key, Secret, Passphrase, nowhere);
            var retryingConnect = retrying.ConnectAsync();
            await Task.Delay(500);

            await _kucoin.ConnectAsync();

            Assert.InRange(Client.TimestampOffset.TotalSeconds, 29, 31);
            Assert.True(_kucoin.IsBrokerSupported, Client.Message);
            await retrying.DisconnectAsync();
            await retryingConnect;
            Assert.False(retrying.IsConnected);
        }

        /// <summary>
        /// Registering the key with permission "General" removes both trade permissions. The
        /// connection still connects for market data, but it has no broker support and creates no
        /// scoped accounts (accounts with a non-null ProviderScopeKey). A second connection with a
        /// wrong secret also connects, again without broker support, and carries the server's error
        /// text as its Message.
        /// </summary>
        [Fact]
        public async Task Connect_WithReadOnlyKey_OrWrongSecret_KeepsMarketDataButNoBrokerAccount()
        {
            _server.SetApiKey(Key, Secret, Passphrase, permission: "General");
            await _kucoin.ConnectAsync();

            Assert.True(_kucoin.IsConnected);
            Assert.False(_kucoin.IsBrokerSupported);
            Assert.Contains("lacks the required trading permission(s): Spot, Futures", Client.Message);
            Assert.DoesNotContain(Session.Instance.Accounts, account => ReferenceEquals(account.Connection, _kucoin) && account.ProviderScopeKey != null);

            var wrongSecret = NewConnection(Key, "not-the-secret", Passphrase);
            await wrongSecret.ConnectAsync();
            Assert.True(wrongSecret.IsConnected);
            Assert.False(wrongSecret.IsBrokerSupported);
            Assert.Equal("Invalid KC-API-PASSPHRASE", wrongSecret.Client.Message);
        }

        /// <summary>
        /// Broker OAuth with a gateway connection id yields a KucoinGatewayTransport, disposed at
        /// the end through using. Default options, the manual-key mode, yield no transport at all.
        /// </summary>
        [Fact]
        public void StartUp_GivesOAuthConnectionsTheGatewayTransport_AndManualKeysNone()
        {
            var oauth = new KucoinConnectionOptions { AuthMode = KucoinAuthMode.BrokerOAuth, GatewayConnectionId = "linked-1" };
            using var transport = Assert.IsType<KucoinGatewayTransport>(KucoinGatewayTransportRuntime.Create(oauth));

            Assert.Null(KucoinGatewayTransportRuntime.Create(new KucoinConnectionOptions()));
        }

        /// <summary>
        /// No connect is needed before listing instruments. The order of the result is asserted,
        /// and XBTUSDM (settled in XBT) and ETHUSDCM (Status "Closed") are absent. ETH-USDT stays
        /// in the list, reported as "DISABLED" because its EnableTrading flag is false. Tick size,
        /// lot size, multiplier and maximum leverage are compared with the values fed in
        /// InitializeAsync.
        /// </summary>
        [Fact]
        public async Task Instruments_ListSpotAndUsdtOrUsdcFutures_DroppingOtherSettlementsAndClosedContracts()
        {
            var instruments = (await _kucoin.GetInstruments()).Cast<KucoinInstrument>().ToList();

            Assert.Equal(new[] { "BTC-USDT", "ETH-USDT", "XBTUSDTM" }, instruments.Select(instrument => instrument.Symbol));
            var spot = instruments[0];
            Assert.Equal(KucoinMarketType.Spot, spot.Type);
            Assert.Equal(0.1, spot.TickSize);
            Assert.Equal(0.00001, spot.LotSize);
            Assert.Equal("TRADING", spot.Status);
            Assert.Equal("DISABLED", instruments[1].Status);
            var futures = instruments[2];
            Assert.Equal(KucoinMarketType.Futures, futures.Type);
            Assert.Equal("USDT", futures.QuoteAsset);
            Assert.Equal(0.001, futures.Multiplier);
            Assert.Equal(100, futures.MaxLeverage);
        }

        [Fact]
        public async Task StandInStartedByItself_ListsTheSymbolsOfItsFile_AndCandlesOfItsTrades()
        {
            // Starts from 30 minutes ago.
            var minute = DateTime.UtcNow.AddMinutes(-30);
            // Subtracting the remainder of TicksPerMinute floors the time to its minute, so
            // 12:34:56.7 becomes 12:34:00. The Utc kind is kept so comparisons with candle times
            // hold.
            minute = new DateTime(minute.Ticks - minute.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            // The JSON holds the spotSymbols and trades that the separately started program
            // serves. The file name gets a random part so parallel or repeated runs never share
            // it.
            var file = Path.Combine(Path.GetTempPath(), "GalteVanKucoin" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                spotSymbols = new[] { new KucoinSpotSymbol("SOL-USDT", "SOL", "USDT", 0.01m, 0.001m, 0.001m, 1000m, 0.1m) },
                trades = new[] { new { symbol = "SOL-USDT", price = 150m, size = 2m, side = "buy", timeUtc = minute.AddSeconds(5) }, new { symbol = "SOL-USDT", price = 152m, size = 1m, side = "sell", timeUtc = minute.AddSeconds(30) } }
            }));
            // The program is given the file path at construction, and the file is deleted right
            // after. Disposing through using stops the program when the test ends.
            using var standIn = new StandInProgram("KucoinStandIn", file);
            File.Delete(file);
            var kucoin = NewConnection(Key, Secret, Passphrase, standIn.Address);

            // The file lists only SOL-USDT, so exactly one instrument comes back.
            var instrument = Assert.Single((await kucoin.GetInstruments()).Cast<KucoinInstrument>());
            // The request is built by this connection's own client, covering from five minutes
            // before the trades' minute up to now.
            var request = ((KucoinClient)kucoin.Client).GetHistoricalDataRequest(new DataSeriesParams { Instrument = new Instrument { Symbol = "SOL-USDT", LocalSymbol = "SOL-USDT", DpId = "SOL-USDT", Exchanges = "Spot" } }, minute.AddMinutes(-5), DateTime.UtcNow);
            var candle = Assert.Single(await kucoin.GetHistoricalData(request));

            Assert.Equal(("SOL-USDT", 0.01), (instrument.Symbol, instrument.TickSize));
            // Both trades fall in one minute: 150 × 2 and then 152 × 1 give O150 H152 L150 C152
            // with volume 3, timed at the start of that minute.
            Assert.Equal((minute, 150.0, 152.0, 150.0, 152.0, 3.0), (candle.Time, candle.Open!.Value, candle.High!.Value, candle.Low!.Value, candle.Close!.Value, candle.Volume!.Value));
        }

        [Fact]
        public async Task HistoricalCandles_OlderDaysComeFromTheArchive_RecentOnesFromRest()
        {
            // With a six-hour REST window, the day two days back can only come from the archive.
            _server.RestCandleWindow = TimeSpan.FromHours(6);
            var today = DateTime.UtcNow.Date;
            var archiveDay = today.AddDays(-2);
            // Builds "ARC" plus six uppercase hex characters plus "-USDT", for example
            // ARC1A2B3C-USDT. The random part keeps the cached archive file from colliding with
            // other runs, and archive names drop the dash.
            var symbol = "ARC" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant() + "-USDT";
            var archiveSymbol = symbol.Replace("-", string.Empty);
            // The range [..^5] strips "-USDT" and leaves the base asset.
            _server.AddSpotSymbol(new KucoinSpotSymbol(symbol, symbol[..^5], "USDT", 0.01m, 0.001m, 0.001m, 1000m, 0.1m));
            // UtcNow.Date keeps DateTimeKind.Utc, so the offset is zero and these are the Unix
            // seconds of 10:00 UTC on the archive day. The second row is one minute later.
            var first = new DateTimeOffset(archiveDay.AddHours(10)).ToUnixTimeSeconds();
            // Spot archive rows: time, open, close, high, low, volume.
            _server.AddArchiveFile($"data/spot/daily/klines/{archiveSymbol}/1m/{archiveSymbol}-1m-{archiveDay:yyyy-MM-dd}.zip",
                $"time,open,close,high,low,volume\n{first},10,11,12,9,5\n{first + 60},11,10.5,11.5,10,3\n");
            // Trades older than the REST window are held but not served as candles.
            _server.AddTrade(symbol, 50m, 1m, "buy", DateTime.UtcNow.AddDays(-1));
            // A minute 30 minutes back, floored as above, lies inside the REST window.
            var recent = DateTime.UtcNow.AddMinutes(-30);
            recent = new DateTime(recent.Ticks - recent.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            _server.AddTrade(symbol, 20m, 1m, "buy", recent.AddSeconds(5));
            _server.AddTrade(symbol, 22m, 2m, "sell", recent.AddSeconds(20));
            // The three trades make one REST candle: O20 H22 L19 C19 with volume 1 + 2 + 1 = 4.
            _server.AddTrade(symbol, 19m, 1m, "buy", recent.AddSeconds(40));

            var instrument = new Instrument { Symbol = symbol, LocalSymbol = symbol, DpId = symbol, Exchanges = "Spot" };
            // The range runs from the archive day to now, so it spans both archive rows, the
            // day-old trade and the recent minute.
            var request = Client.GetHistoricalDataRequest(new DataSeriesParams { Instrument = instrument }, archiveDay, DateTime.UtcNow);
            var candles = (await _kucoin.GetHistoricalData(request)).ToList();

            // Exactly three candles come back: the two archive rows and the REST minute. The trade
            // from a day ago falls outside the REST window and has no archive file, so it yields
            // nothing.
            Assert.Equal(new[] { archiveDay.AddHours(10), archiveDay.AddHours(10).AddMinutes(1), recent }, candles.Select(candle => candle.Time));
            var archived = candles[0];
            // The spot row order is time, open, close, high, low, volume, so "10,11,12,9,5" reads
            // as O10 C11 H12 L9 V5.
            Assert.Equal("KuCoinArchive", archived.Sequence);
            Assert.Equal((10.0, 12.0, 9.0, 11.0, 5.0), (archived.Open!.Value, archived.High!.Value, archived.Low!.Value, archived.Close!.Value, archived.Volume!.Value));
            // An archive candle closes one minute after it opens.
            Assert.Equal(archiveDay.AddHours(10).AddMinutes(1), archived.CloseTime);
            var fromRest = candles[2];
            Assert.Equal((20.0, 22.0, 19.0, 19.0, 4.0), (fromRest.Open!.Value, fromRest.High!.Value, fromRest.Low!.Value, fromRest.Close!.Value, fromRest.Volume!.Value));
            // The downloaded zip is kept on disk under the documents folder, mirroring the archive
            // path under KucoinArchive.
            Assert.True(File.Exists(Path.Combine(TestHome.Documents, "GalteVan", "DB", "HistoricalData", "KucoinArchive", "spot", "klines",
                archiveSymbol, "1m", $"{archiveSymbol}-1m-{archiveDay:yyyy-MM-dd}.zip")));
        }

        [Fact]
        public async Task HistoricalCandles_Futures_ReadTheFuturesRowShape_AndSkipRowsThatAreNotOhlc()
        {
            // The contract is added only for this test, so no other data exists for it.
            _server.AddFuturesContract(new KucoinFuturesContract("SOLUSDTM", "SOL", "USDT", 0.01m, 1m, 0.1m, 20, 100000m, 100000m));
            var minute = DateTime.UtcNow.AddMinutes(-10);
            minute = new DateTime(minute.Ticks - minute.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            _server.AddTrade("SOLUSDTM", 100m, 1m, "buy", minute.AddSeconds(1));
            _server.AddTrade("SOLUSDTM", 104m, 1m, "buy", minute.AddSeconds(2));
            _server.AddTrade("SOLUSDTM", 98m, 1m, "sell", minute.AddSeconds(3));
            // All four trades fall in the same minute: O100 H104 L98 C101, with volume 1 + 1 + 1 +
            // 3 = 6.
            _server.AddTrade("SOLUSDTM", 101m, 3m, "sell", minute.AddSeconds(4));

            // An Exchanges value of "Futures" is what makes the request's MarketType Futures,
            // while LocalSymbol and DpId carry the contract symbol.
            var instrument = new Instrument { Symbol = "SOLUSDT.PERP", LocalSymbol = "SOLUSDTM", DpId = "SOLUSDTM", Exchanges = "Futures" };
            var request = (KucoinHistoricalDataRequest)Client.GetHistoricalDataRequest(
                new DataSeriesParams { Instrument = instrument, DataSeriesType = DataSeriesType.Minute, DataSeriesValue = 1 },
                minute.AddMinutes(-5), minute.AddMinutes(5));
            Assert.Equal(KucoinMarketType.Futures, request.MarketType);
            var candle = Assert.Single(await _kucoin.GetHistoricalData(request));

            Assert.Equal(minute, candle.Time);
            Assert.Equal((100.0, 104.0, 98.0, 101.0, 6.0), (candle.Open!.Value, candle.High!.Value, candle.Low!.Value, candle.Close!.Value, candle.Volume!.Value));
        }

        [Fact]
        public async Task ArchiveBuild_FromTheDataMenu_StoresTheDaysFound_AndWidensTheirHistoricalMetaDataRow()
        {
            var symbol = "BLK" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
            var day = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            string Key(DateTime date) => $"data/spot/daily/klines/{symbol}USDT/1m/{symbol}USDT-1m-{date:yyyy-MM-dd}.zip";
            long Seconds(DateTime time) => new DateTimeOffset(time).ToUnixTimeSeconds();
            // The archive has files for the first and third days only, with one and two rows.
            _server.AddArchiveFile(Key(day), $"time,open,close,high,low,volume\n{Seconds(day.AddHours(1))},10,11,12,9,5\n");
            _server.AddArchiveFile(Key(day.AddDays(2)), $"time,open,close,high,low,volume\n{Seconds(day.AddDays(2).AddHours(1))},20,21,22,19,1\n{Seconds(day.AddDays(2).AddHours(2))},21,20,21.5,19.5,2\n");

            // Data > Build KuCoin archive candles: one-minute spot klines, stored for KuCoin (8).
            var result = (await KucoinArchiveDataBuilder.BuildFromMenuAsync(symbol + "-USDT", KucoinArchiveMarket.Spot, day, day.AddDays(2).AddHours(23), 8))!;

            // The middle day has no file: it is counted missing and the build goes on.
            Assert.Equal((3, 2, 1, 2), (result.CandleCount, result.FilesFound, result.FilesMissing, result.FilesDownloaded));
            // The build writes a summary line to the log, with counts that match the result.
            Assert.Contains(LogController.SnapshotLogLines(), line => line.Contains($"KuCoin archive build of {symbol}USDT: 3 candle(s) stored, 2 file(s) found, 1 missing."));
            // The cache symbol drops the dash. The period starts at the first candle (01:00 on the
            // first day) and ends at the last candle's close, 02:00 on the third day plus one
            // minute.
            Assert.Equal((symbol + "USDT", day.AddHours(1), day.AddDays(2).AddHours(2).AddMinutes(1)), (result.CacheSymbol, result.PeriodStartUtc, result.PeriodEndUtc));
            // The store is read straight from its folder and file name. The closes 11, 21 and 20
            // show all three candles, in time order across both days.
            var stored = MarketDataStoreFactory.CreateDefault().Read(
                Path.Combine(TestHome.Documents, "GalteVan", "DB", "HistoricalData", "Kucoin", "minute", "1", symbol + "USDT", "20240101"),
                $"{symbol}USDT-Minute-1-20240101");
            Assert.Equal(new[] { 11.0, 21.0, 20.0 }, stored.Select(candle => candle.Close!.Value));
            // The metadata row records the same period that the build reported.
            Assert.Equal((day.AddHours(1), day.AddDays(2).AddHours(2).AddMinutes(1)), MetaDataPeriod(symbol + "USDT"));

            // A later build of an earlier range reuses the cached day and moves only the start of
            // the stored period.
            _server.AddArchiveFile(Key(day.AddDays(-1)), $"time,open,close,high,low,volume\n{Seconds(day.AddDays(-1).AddHours(5))},8,9,9.5,7.5,4\n");
            // The new range spans the day before and the first day. The earlier day is downloaded
            // and the first day is reused from the cache, giving two files found, one downloaded
            // and 1 + 1 = 2 candles.
            var earlier = (await KucoinArchiveDataBuilder.BuildFromMenuAsync(symbol + "-USDT", KucoinArchiveMarket.Spot, day.AddDays(-1), day.AddHours(23), 8))!;

            Assert.Equal((2, 2, 1), (earlier.CandleCount, earlier.FilesFound, earlier.FilesDownloaded));
            // Only the start moves, to 05:00 on the earlier day. The end stays where the first
            // build put it, because this build's range ends sooner.
            Assert.Equal((day.AddDays(-1).AddHours(5), day.AddDays(2).AddHours(2).AddMinutes(1)), MetaDataPeriod(symbol + "USDT"));
        }

        [Fact]
        public async Task ArchiveBuild_OfAFuturesXbtPairTypedWithoutTheM_ReadsTheBtcFuturesFiles()
        {
            var day = new DateTime(2021, 6, 1, 0, 0, 0, DateTimeKind.Utc);
            // Futures archive rows: time, open, high, low, close, volume.
            _server.AddArchiveFile($"data/futures/daily/klines/BTCUSDTM/1m/BTCUSDTM-1m-{day:yyyy-MM-dd}.zip",
                $"time,open,high,low,close,volume\n{new DateTimeOffset(day.AddHours(1)).ToUnixTimeSeconds()},10,12,9,11,5\n");

            // A futures build of "XBT-USDT" resolves to the archive symbol BTCUSDTM but stores
            // under XBTUSDTM, the symbol the connection trades.
            var result = (await KucoinArchiveDataBuilder.BuildFromMenuAsync("XBT-USDT", KucoinArchiveMarket.Futures, day, day.AddHours(23), 8))!;

            Assert.Equal((1, 1, 0, "BTCUSDTM", "XBTUSDTM"), (result.CandleCount, result.FilesFound, result.FilesMissing, result.ArchiveSymbol, result.CacheSymbol));
        }

        /// <summary>
        /// Expects exactly one metadata row for the symbol under provider id 8. It checks that the
        /// row describes 1-minute candles that are not test data, then returns its stored period.
        /// </summary>
        private static (DateTime Start, DateTime End) MetaDataPeriod(string symbol)
        {
            using var context = Session.Instance.DbContextFactory.GetContext();
            var row = context.HistoricalMetaDatas.Single(item => item.Symbol == symbol && item.DataProviderId == 8);
            Assert.Equal(("Candle", "Minute", 1, false), (row.DataType, row.DataSeriesType, row.DataSeriesValue, row.IsTest));
            return (row.PeriodStart, row.PeriodEnd);
        }

        /// <summary>
        /// A one-month spot chart streams 1-day klines, so the granularity and the target are both
        /// 1440 minutes.
        /// </summary>
        [Fact]
        public async Task LiveCandles_OfASpotMonthChart_AreTheDayKlinesFromTheWebSocket()
        {
            var instrument = new Instrument { Symbol = "BTCUSDT", LocalSymbol = "BTC-USDT", DpId = "BTC-USDT", Exchanges = "Spot" };
            var request = (KucoinLiveDataRequest)Client.GetLiveDataRequest(new DataSeriesParams { Instrument = instrument, DataSeriesType = DataSeriesType.Month, DataSeriesValue = 1 });
            // Spot month charts stream 1-day klines, which the chart builds into the month bar as it does its history's.
            Assert.Equal((1440, "1day", 1440), (request.GranularityMinutes, request.SpotInterval, request.TargetGranularityMinutes));
            var received = new List<ICandle>();
            // Pushes arrive on the socket's thread, so the list is guarded by a lock in both the
            // callback and the test.
            Action<string, IEnumerable<ICandle>> callback = (_, candles) => { lock (received) received.AddRange(candles); };

            Client.SubscribeToLive(request, callback);
            // The subscription is in place once the server counts one subscriber on the day-kline
            // topic. Trades added before that point would not be pushed.
            await Until(() => _server.SubscriberCount("/market/candles:BTC-USDT_1day") == 1, "the kline subscription");
            var now = DateTime.UtcNow;
            // All three trades share one instant, so they fall in one day kline: O30000 H30100
            // L29950 C29950 with volume 0.5 + 0.25 + 0.25 = 1.0. Each push carries the day so far,
            // so only the last one is checked.
            _server.AddTrade("BTC-USDT", 30000m, 0.5m, "buy", now);
            _server.AddTrade("BTC-USDT", 30100m, 0.25m, "buy", now);
            _server.AddTrade("BTC-USDT", 29950m, 0.25m, "sell", now);
            await Until(() => { lock (received) return received.Count >= 3; }, "three candle pushes");

            ICandle last;
            lock (received) last = received[^1];
            Assert.Equal((30000.0, 30100.0, 29950.0, 29950.0, 1.0), (last.O, last.H, last.L, last.C, last.V));
            // The kline starts at the UTC date of the trades and closes one day later.
            Assert.Equal((now.Date, last.t.AddDays(1)), (last.t, last.ct));

            // Unsubscribing takes the same request and callback, and the server's count must drop
            // back to zero.
            Client.UnSubscribeFromLive(request, callback);
            await Until(() => _server.SubscriberCount("/market/candles:BTC-USDT_1day") == 0, "the unsubscribe");
        }

        /// <summary>
        /// The socket client here is separate from the connection and is disposed at the end of the
        /// test. Two listeners on the same symbol show up as two server subscribers, one socket
        /// each. Removing the first by its delegate must leave the second subscribed, within five
        /// seconds.
        /// </summary>
        [Fact]
        public async Task TradeStream_OfTwoListeners_OneUnsubscribing_ClosesOnlyItsOwnSocket()
        {
            using var webSockets = new KucoinWebSocketClient(serverName: _server.BaseAddress.ToString().TrimEnd('/'));
            Action<string, IEnumerable<ICandle>> first = (_, _) => { };
            Action<string, IEnumerable<ICandle>> second = (_, _) => { };
            await webSockets.ConnectToTradesWebSocket(KucoinMarketType.Spot, "BTC-USDT", first);
            await webSockets.ConnectToTradesWebSocket(KucoinMarketType.Spot, "BTC-USDT", second);
            await Until(() => _server.SubscriberCount("/market/match:BTC-USDT") == 2, "both trade subscriptions");

            webSockets.UnsubscribeFromTrades("BTC-USDT", KucoinMarketType.Spot, first);

            await Until(() => _server.SubscriberCount("/market/match:BTC-USDT") == 1, "the first listener's unsubscribe", 5);
        }

        [Fact]
        public async Task Chart_OfOneMinute_OpenedWithinAMinute_LeavesItToTheLiveKlines_AndAStrategyAddedToTheOpenChartGetsEachBarOnce()
        {
            var now = DateTime.UtcNow;
            // Two minutes before the current minute: at 12:00:30, closed is 11:58 and minute is
            // 12:02, so minute opens after now.
            var closed = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc).AddMinutes(-2);
            // A closed minute (1 @100), then one still to close (it opens after now) that traded 1 @103 and 0.5 @105 by the opening.
            var minute = closed.AddMinutes(4);
            // The closed minute's single trade: 1 @100.
            _server.AddTrade("BTC-USDT", 100m, 1m, "buy", closed);
            _server.AddTrade("BTC-USDT", 103m, 1m, "buy", minute.AddSeconds(5));
            _server.AddTrade("BTC-USDT", 105m, 0.5m, "buy", minute.AddSeconds(10));
            var series = new DataSeriesParams { Instrument = new Instrument { Symbol = "BTCUSDT", LocalSymbol = "BTC-USDT", DpId = "BTC-USDT", Exchanges = "Spot" }, DataSeriesValue = 1 };
            // DataSeriesValue 1 with the default series type makes a 1-minute series. History is
            // mapped through Session.MapHistoricalCandle and calculated before the chart opens.
            var context = new DataCalcContext(series, _kucoin);
            context.LoadCandles((await _kucoin.GetHistoricalData(Client.GetHistoricalDataRequest(series, closed.AddMinutes(-5), minute.AddMinutes(5)))).Select(Session.MapHistoricalCandle));
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            // Opening the chart subscribes the context to the 1-minute kline topic.
            chart.Open();
            await Until(() => _server.SubscriberCount("/market/candles:BTC-USDT_1min") == 1, "the kline subscription");
            // This live 2 @104 brings the minute's volume to 1 + 0.5 + 2 = 3.5. The test waits on
            // that volume so it knows live klines reach the context.
            _server.AddTrade("BTC-USDT", 104m, 2m, "sell", minute.AddSeconds(20));
            await Until(() => context.LastCandle.V == 3.5, "the live kline");

            // As the chart window adds a strategy: added, its series loaded, calculated, followed.
            var strategy = new BarRecorder();
            // The strategy joins while the minute is still forming.
            await ChartWindowSteps.AddStrategy(chart, strategy);
            // The 99 trade lowers both low and close to 99 and adds 1 to the volume, giving 4.5.
            // The 101 trade 65 s in falls in the next minute; it opens a third candle and closes
            // this one.
            _server.AddTrade("BTC-USDT", 99m, 1m, "sell", minute.AddSeconds(40));
            _server.AddTrade("BTC-USDT", 101m, 1m, "buy", minute.AddSeconds(65));

            await Until(() => context.Candles.Count == 3 && strategy.Bars.Any(x => x.Time == minute), "the minute's close");
            var bar = context.Candles[1];
            // The finished minute: O103 H105 L99 C99 with volume 1 + 0.5 + 2 + 1 = 4.5.
            Assert.Equal((minute, 103.0, 105.0, 99.0, 99.0, 4.5), (bar.t, bar.O, bar.H, bar.L, bar.C, bar.V));
            // The strategy receives each closed bar once, with its volume. The forming minute it
            // joined during is not delivered twice.
            Assert.Equal(new[] { (closed, 1.0), (minute, 4.5) }, strategy.Bars);
            // The strategy is also removed from the session's list, so later tests never see it.
            chart.Close();
            Session.Instance.Strategies.Remove(strategy);
        }

        /// <summary>
        /// Runs under the default zone, New York and Tokyo, for both spot ("-USDT") and futures
        /// ("USDTM"). The expected bars are UTC times, so they must not change with the zone.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("America/New_York")]
        [InlineData(null, "USDTM")]
        [InlineData("Asia/Tokyo", "USDTM")]
        public async Task SevenMinuteChart_AndAScriptsSevenMinuteSeries_AreMadeFromOneMinuteCandles_AndTheChartFollowsTheLiveKlines(string zone, string quote = "-USDT")
        {
            TestHome.SetTimeZone(zone);
            // NewSymbol gives a fresh prefix, so stored candles from other runs cannot mix in. The
            // finally block deletes them again.
            var symbol = TestStore.NewSymbol("KS") + quote;
            var futures = quote == "USDTM";
            if (futures)
                _server.AddFuturesContract(new KucoinFuturesContract(symbol, "XBT", "USDT", 0.1m, 1m, 0.001m, 100, 1000000m, 1000000m));
            // 10:00 UTC on a fixed day.
            var ten = new DateTime(2025, 1, 15, 10, 0, 0, DateTimeKind.Utc);
            // 09:59, 10:06 and 10:13 open 7-minute slots. Before opening: 10:04 trades 1 @100, 10:06 2 @101, 10:07 1 @103.
            _server.AddTrade(symbol, 100m, 1m, "buy", ten.AddMinutes(4.2));
            _server.AddTrade(symbol, 101m, 2m, "buy", ten.AddMinutes(6.3));
            _server.AddTrade(symbol, 103m, 1m, "buy", ten.AddMinutes(7.2));
            await _kucoin.ConnectAsync();
            var instrument = new Instrument { Symbol = symbol, LocalSymbol = symbol, DpId = symbol, Exchanges = futures ? "Futures" : "Spot" };
            // A 7-minute series over the two hours around ten.
            var series = new DataSeriesParams { Instrument = instrument, DataSeriesType = DataSeriesType.Minute, DataSeriesValue = 7, PeriodStart = ten.AddHours(-1), PeriodEnd = ten.AddHours(1) };
            var context = new DataCalcContext(series, _kucoin);
            context.LoadCandles((await _kucoin.GetHistoricalData(Client.GetHistoricalDataRequest(series, series.PeriodStart, series.PeriodEnd))).Select(Session.MapHistoricalCandle));
            var script = new BarRecorder();
            // The script is added before Calculate, so it also receives the bars built from
            // history.
            context.AddScript(script);
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            try
            {
                chart.Open();
                // Futures and spot use different kline topics, but both stream 1-minute klines for
                // the 7-minute chart.
                await Until(() => _server.SubscriberCount((futures ? "/contractMarket/limitCandle:" : "/market/candles:") + symbol + "_1min") == 1, "the chart's kline stream");
                // Live, 10:08 trades 0.5 @99; 10:13 opens the next bar.
                _server.AddTrade(symbol, 99m, 0.5m, "sell", ten.AddMinutes(8));
                // The 104 trade at 10:13.1 opens the third bar and closes the 10:06 bar.
                _server.AddTrade(symbol, 104m, 1m, "buy", ten.AddMinutes(13.1));
                await Until(() => context.Candles.Count > 1 && context.Candles[^1].t == ten.AddMinutes(13) && script.Bars.Count > 1, "the 10:13 bar");
                chart.Close();

                // The 09:59 bar holds only the 10:04 trade. The 10:06 bar holds 101 × 2, 103 × 1
                // and the live 99 × 0.5, giving O101 H103 L99 C99 V3.5. The 10:13 bar holds 104 ×
                // 1.
                var bars = new[] { (ten.AddMinutes(-1), 100.0, 100.0, 100.0, 100.0, 1.0), (ten.AddMinutes(6), 101, 103, 99, 99, 3.5), (ten.AddMinutes(13), 104, 104, 104, 104, 1) };
                Assert.Equal(bars, context.Candles.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                // The script gets only the two closed bars, each once; the open 10:13 bar is not
                // delivered.
                Assert.Equal(new[] { (bars[0].Item1, 1.0), (bars[1].Item1, 3.5) }, script.Bars);
                // A script's AddDataSeries(Minute, 7) on a 1-minute chart loads the same bars, and stores them.
                var scripted = new DataCalcContext(new DataSeriesParams { Instrument = instrument, DataSeriesType = DataSeriesType.Minute, PeriodStart = series.PeriodStart, PeriodEnd = series.PeriodEnd }, _kucoin);
                // The context is 1-minute, and the script's 7-minute series waits until
                // LoadPendingDataSeriesAsync loads it into ExtraDataSeries.
                scripted.AddScript(new BinanceTests.SevenMinuteSeries());
                await scripted.LoadPendingDataSeriesAsync();
                Assert.Equal(bars, scripted.ExtraDataSeries[0].Candles.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                // Reading the 7-minute series back through HistoricalDataManager returns the same
                // bars, which shows the script's load stored them.
                var stored = await new HistoricalDataManager(scripted).GetData(series, default, true, false, false);
                Assert.Equal(bars, stored.Select(x => (x.Time, x.Open!.Value, x.High!.Value, x.Low!.Value, x.Close!.Value, x.Volume!.Value)));
            }
            finally
            {
                // Runs even when an assertion fails, so this symbol's stored candles never outlive
                // the test.
                TestStore.Delete(symbol);
            }
        }

        [Fact]
        public async Task SpotFiveMinuteAndMonthCharts_OpenedWithinABar_AreMadeFromTheStreamedKlines_AndTheScriptGetsTheBarOnceWhole()
        {
            var symbol = TestStore.NewSymbol("KF") + "-USDT";
            var now = DateTime.UtcNow;
            var five = TimeSpan.FromMinutes(5);
            // A closed bar (1 @98 in its third minute), then one still to open ("10:10"): 10:10 1 @100, 10:11 2 @101, 10:12 1 @103 by the opening.
            var closed = new DateTime(now.Ticks - now.Ticks % five.Ticks, DateTimeKind.Utc) - five;
            // The current 5-minute slot start minus five gives the last closed bar, and plus ten
            // gives the next slot, which has not opened yet. At 10:07, closed is 10:00 and bar is
            // 10:10.
            var bar = closed + five + five;
            _server.AddTrade(symbol, 98m, 1m, "buy", closed.AddMinutes(2));
            _server.AddTrade(symbol, 100m, 1m, "buy", bar.AddMinutes(0.3));
            _server.AddTrade(symbol, 101m, 2m, "buy", bar.AddMinutes(1.3));
            _server.AddTrade(symbol, 103m, 1m, "buy", bar.AddMinutes(2.1));
            await _kucoin.ConnectAsync();
            var instrument = new Instrument { Symbol = symbol, LocalSymbol = symbol, DpId = symbol, Exchanges = "Spot" };
            var series = new DataSeriesParams { Instrument = instrument, DataSeriesType = DataSeriesType.Minute, DataSeriesValue = 5 };
            var context = new DataCalcContext(series, _kucoin);
            // History covers an hour on each side of the two bars.
            context.LoadCandles((await _kucoin.GetHistoricalData(Client.GetHistoricalDataRequest(series, closed.AddHours(-1), bar.AddHours(1)))).Select(Session.MapHistoricalCandle));
            var script = new BarRecorder();
            context.AddScript(script);
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            chart.Open();
            // A 5-minute spot chart also follows the 1-minute kline topic.
            await Until(() => _server.SubscriberCount($"/market/candles:{symbol}_1min") == 1, "the chart's kline stream");
            // Live (10:12 trades no more): 10:13 0.5 @99, 10:14 1 @104; 10:15 1 @102 closes 10:10 (O100 H104 L99 C104 V5.5).
            _server.AddTrade(symbol, 99m, 0.5m, "sell", bar.AddMinutes(3.6));
            // The 102 trade 5.2 minutes in opens bar + five and closes the 10:10 bar.
            _server.AddTrade(symbol, 104m, 1m, "buy", bar.AddMinutes(4.3));
            _server.AddTrade(symbol, 102m, 1m, "buy", bar.AddMinutes(5.2));
            // Three candles, with the last at bar + five and two script bars, mean the 10:10 bar
            // has closed.
            await Until(() => context.Candles.Count == 3 && context.Candles[^1].t == bar + five && script.Bars.Count == 2, "the next bar");
            chart.Close();
            // The 10:10 bar holds 100 × 1, 101 × 2, 103 × 1, 99 × 0.5 and 104 × 1, giving O100
            // H104 L99 C104 V5.5.
            Assert.Equal(new[] { (closed, 98.0, 98.0, 98.0, 98.0, 1.0), (bar, 100, 104, 99, 104, 5.5), (bar + five, 102, 102, 102, 102, 1) }, context.Candles.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
            Assert.Equal(new[] { (closed, 1.0), (bar, 5.5) }, script.Bars);

            // A month chart (live 1-day klines) opened on the 3rd day of a month still to come, before that day traded: day 1 1 @100,
            // day 2 2 @101 by the opening, then live day 3 0.5 @99 and day 4 1 @104: O100 H104 L99 C104 V4.5.
            var month = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(2);
            // month is the first day of the month two months ahead. The +5 h and +29 h trades fall
            // on days 1 and 2, and the live +50 h and +74 h trades fall on days 3 and 4.
            _server.AddTrade(symbol, 100m, 1m, "buy", month.AddHours(5));
            _server.AddTrade(symbol, 101m, 2m, "buy", month.AddHours(29));
            var monthly = new DataSeriesParams { Instrument = instrument, DataSeriesType = DataSeriesType.Month, DataSeriesValue = 1 };
            context = new DataCalcContext(monthly, _kucoin);
            // History from a month before to 20 days in includes days 1 and 2 but nothing later.
            context.LoadCandles((await _kucoin.GetHistoricalData(Client.GetHistoricalDataRequest(monthly, month.AddMonths(-1), month.AddDays(20)))).Select(Session.MapHistoricalCandle));
            context.Calculate();
            chart = new Chart.Classes.Chart(context);
            chart.Open();
            // The month chart follows 1-day klines.
            await Until(() => _server.SubscriberCount($"/market/candles:{symbol}_1day") == 1, "the month chart's kline stream");
            _server.AddTrade(symbol, 99m, 0.5m, "sell", month.AddHours(50));
            _server.AddTrade(symbol, 104m, 1m, "buy", month.AddHours(74));
            // A close of 104 means the day-4 kline has reached the month bar.
            await Until(() => context.LastCandle.C == 104, "the day-4 kline");
            chart.Close();
            // The month bar has volume 1 + 2 + 0.5 + 1 = 4.5 and starts on the month's first day.
            Assert.Equal((month, 100.0, 104.0, 99.0, 104.0, 4.5), (context.LastCandle.t, context.LastCandle.O, context.LastCandle.H, context.LastCandle.L, context.LastCandle.C, context.LastCandle.V));
        }

        /// <summary>
        /// The chart-and-strategy steps are shared through ChartWindowSteps. This test supplies
        /// only how to add a buy trade and how to wait for the 1-day kline stream.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("America/New_York")]
        public async Task SpotTwoMonthChart_AndAStrategysTwoMonthSeries_HoldTwoMonthBarsFromJanuary_AndTheLiveDayKline(string zone)
        {
            TestHome.SetTimeZone(zone);
            var symbol = TestStore.NewSymbol("K2") + "-USDT";
            await _kucoin.ConnectAsync();
            await ChartWindowSteps.TwoMonthSeriesOnAChartAndInAStrategy(_kucoin, new Instrument { Symbol = symbol, LocalSymbol = symbol, DpId = symbol, Exchanges = "Spot" },
                (price, size, time) => _server.AddTrade(symbol, price, size, "buy", time),
                () => Until(() => _server.SubscriberCount($"/market/candles:{symbol}_1day") == 1, "the day klines"));
        }

        /// <summary>
        /// The shared steps call the wait callback more than once. The first call waits for the day
        /// klines only, and later calls also wait for the month klines used by the month chart and
        /// the strategy's series.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("America/New_York")]
        public async Task FuturesMonthChart_AndAStrategysTwoMonthSeries_HoldCalendarMonthBars_AndTheLiveMonthKline(string zone)
        {
            TestHome.SetTimeZone(zone);
            var symbol = TestStore.NewSymbol("KF") + "USDTM";
            _server.AddFuturesContract(new KucoinFuturesContract(symbol, "ETH", "USDT", 0.01m, 1m, 0.01m, 20, 100000m, 100000m));
            await _kucoin.ConnectAsync();
            // The 1-day chart streams day klines, the month chart and the strategy's series month klines.
            var followed = 0;
            await ChartWindowSteps.TwoMonthSeriesOnAChartAndInAStrategy(_kucoin, new Instrument { Symbol = symbol, LocalSymbol = symbol, DpId = symbol, Exchanges = "Futures" },
                (price, size, time) => _server.AddTrade(symbol, price, size, "buy", time),
                () =>
                {
                    // The counter is 0 only on the first call, so months is false then and true on
                    // every later call.
                    var months = followed++ > 0;
                    return Until(() => _server.SubscriberCount($"/contractMarket/limitCandle:{symbol}_1day") == 1
                        && (!months || _server.SubscriberCount($"/contractMarket/limitCandle:{symbol}_1month") == 1), "the day and month klines");
                }, chartMonths: 1);
        }

        [Fact]
        public async Task MarketDepth_SnapshotFromRest_ThenStreamedBooksAreCachedAndPublished()
        {
            // Bids and asks are passed as (price, size) pairs, best first.
            _server.SetOrderBook("BTC-USDT", new[] { (30000m, 1m), (29999m, 2m) }, new[] { (30001m, 1.5m), (30002m, 3m) });
            var instrument = new Instrument { Symbol = "BTCUSDT", LocalSymbol = "BTC-USDT", DpId = "BTC-USDT", Exchanges = "Spot" };

            // The REST snapshot asked for five levels returns the bids in the given order and the
            // ask sizes as set.
            var snapshot = await Client.GetMarketDepthAsync(instrument, 5);
            Assert.Equal(new[] { 30000.0, 29999.0 }, snapshot.Bids.Select(level => level.Price));
            Assert.Equal(new[] { 1.5, 3.0 }, snapshot.Asks.Select(level => level.Size));

            var published = new List<MarketDepthSnapshot>();
            // The handler runs on the stream's thread, so the list is guarded by a lock.
            Client.MarketDepthUpdated += (_, args) => { lock (published) published.Add(args.Snapshot); };
            await Client.EnsureMarketDepthSubscriptionAsync(instrument, 5);
            // Checked straight after the await, without polling.
            Assert.Equal(1, _server.SubscriberCount("/spotMarket/level2Depth5:BTC-USDT"));
            // Replacing the server's book produces a push. The test waits until a published book
            // has the new best bid.
            _server.SetOrderBook("BTC-USDT", new[] { (30010m, 4m) }, new[] { (30011m, 5m) });
            await Until(() => { lock (published) return published.Any(book => book.Bids.FirstOrDefault()?.Price == 30010); }, "the streamed book");

            // The latest streamed book is also cached per instrument.
            Assert.True(Client.TryGetMarketDepthSnapshot(instrument, out var cached));
            Assert.Equal(30010, cached.Bids[0].Price);
            Assert.Equal(30011, cached.Asks[0].Price);

            // Release takes the same depth as the subscription. Once the server has no subscriber,
            // the cache no longer holds a book for the instrument.
            Client.ReleaseMarketDepthSubscription(instrument, 5);
            await Until(() => _server.SubscriberCount("/spotMarket/level2Depth5:BTC-USDT") == 0, "the released depth stream");
            Assert.False(Client.TryGetMarketDepthSnapshot(instrument, out _));
        }

        [Fact]
        public async Task SpotOrders_PreflightNormalizesAndRefuses_CancelAndModifyReachTheExchange_FillAndBalanceComeOverThePrivateStream()
        {
            // The instrument row must exist before connecting, or Known finds nothing.
            Store("BTC-USDT", "BTCUSDT", KucoinMarketType.Spot);
            await ConnectForTrading();
            var instrument = Known("BTCUSDT");
            // Orders are submitted only after the private order stream is subscribed, so their
            // updates are not lost.
            await Until(() => _server.SubscriberCount("/spotMarket/tradeOrdersV2") == 1, "the private order stream");
            var account = ScopedAccount("kucoin:spot");

            // Preflight rounds the price down for a buy and the size to the base increment.
            var normalized = new Order { Instrument = instrument, OrderAction = OrderAction.Buy, OrderType = OrderType.Limit, Quantity = 0.0012345, LimitPrice = 30000.77, Name = "normalized" };
            // At a 0.1 tick, the buy price 30000.77 rounds down to 30000.7. At a 0.00001
            // increment, the size 0.0012345 becomes 0.00123. RealGuid holds the exchange order id,
            // and the order's Guid is sent as clientOid.
            await account.SubmitPreparedOrderAsync(normalized, instrument);
            var onExchange = _server.GetOrder(normalized.RealGuid)!;
            Assert.Equal((30000.7m, 0.00123m, normalized.Guid), (onExchange.Price, onExchange.Size, onExchange.ClientOid));
            Assert.Equal(OrderState.Working, normalized.OrderState);

            // Below the minimum funds the order is refused before anything is sent.
            var tooSmall = new Order { Instrument = instrument, OrderAction = OrderAction.Buy, OrderType = OrderType.Limit, Quantity = 0.00001, LimitPrice = 1000 };
            // 0.00001 × 1000 gives 0.01 USDT of funds. The refusal throws before sending, marks
            // the order Rejected, and leaves the server holding only the first order.
            var refused = await Assert.ThrowsAsync<OrderRoutingException>(() => account.SubmitPreparedOrderAsync(tooSmall, instrument));
            Assert.Equal(nameof(KucoinOrderPreflightError.MinimumFundsNotMet), refused.ProviderCode);
            Assert.Equal(OrderState.Rejected, tooSmall.OrderState);
            Assert.Single(_server.GetOrders());

            // Cancelling goes by the local Guid. The state changes only once the exchange
            // confirms, so the test polls for it.
            account.CancelOrder(normalized.Guid);
            await Until(() => normalized.OrderState == OrderState.Cancelled, "the cancellation");
            Assert.True(_server.GetOrder(onExchange.OrderId)!.CancelExist);

            var resting = new Order { Instrument = instrument, OrderAction = OrderAction.Buy, OrderType = OrderType.Limit, Quantity = 0.002, LimitPrice = 29000 };
            await account.SubmitPreparedOrderAsync(resting, instrument);
            var firstId = resting.RealGuid;
            // The price change replaces the order. A new exchange id appears, the old order goes
            // inactive, and the replacement keeps the same clientOid at the new price.
            account.ChangeOrderPrice(resting.Guid, 28500);
            await Until(() => resting.RealGuid != firstId, "the replacement order id");
            Assert.False(_server.GetOrder(firstId)!.IsActive);
            var replacement = _server.GetOrder(resting.RealGuid)!;
            Assert.Equal((28500m, resting.Guid, true), (replacement.Price, replacement.ClientOid, replacement.IsActive));

            // A trade through the limit fills it on the exchange; the fill arrives on the stream.
            _server.AddTrade("BTC-USDT", 28400m, 1m, "sell", DateTime.UtcNow);
            // A sell at 28400 crosses the buy limit of 28500, so the whole 0.002 fills at the
            // limit price.
            await Until(() => resting.OrderState == OrderState.Filled, "the fill");
            Assert.Equal((0.002, 28500.0), (resting.FilledQuantity, resting.FillPrice));
            Assert.Contains(account.GetOrdersSnapshot(), order => order.Guid == resting.Guid && order.OrderState == OrderState.Filled);
            // The USDT the buy spent reaches the account.
            await Until(() => account.StartingCapital == (double)_server.GetSpotBalance("USDT") && account.StartingCapital < 10000, "the balance after the fill");
        }

        [Fact]
        public async Task SpotOrder_WhoseSizeThePreflightRounded_TakesAPriceChange()
        {
            Store("BTC-USDT", "BTCUSDT", KucoinMarketType.Spot);
            await ConnectForTrading();
            var instrument = Known("BTCUSDT");
            var account = ScopedAccount("kucoin:spot");
            // The size 0.0020004 is rounded to 0.002 when submitted. The replacement must use that
            // rounded size, not the order's unrounded Quantity.
            var order = new Order { Instrument = instrument, OrderAction = OrderAction.Buy, OrderType = OrderType.Limit, Quantity = 0.0020004, LimitPrice = 29000 };
            await account.SubmitPreparedOrderAsync(order, instrument);
            var firstId = order.RealGuid;

            account.ChangeOrderPrice(order.Guid, 28500);

            await Until(() => order.RealGuid != firstId, "the replacement order id");
            var replacement = _server.GetOrder(order.RealGuid)!;
            Assert.Equal((28500m, 0.002m, true), (replacement.Price, replacement.Size, replacement.IsActive));
        }

        [Fact]
        public async Task FuturesOrders_UseTheAccountsMarginAndPositionMode_AndThePositionAndBalanceFollowTheFill()
        {
            Store("XBTUSDTM", "BTCUSDT.PERP", KucoinMarketType.Futures);
            // The ask of 40001 is what a market buy pays. The trade gives the contract a last
            // price, and the ISOLATED mode is set on the server before connecting.
            _server.SetOrderBook("XBTUSDTM", new[] { (40000m, 100m) }, new[] { (40001m, 100m) });
            _server.AddTrade("XBTUSDTM", 40000m, 1m, "buy", DateTime.UtcNow);
            _server.SetMarginMode("XBTUSDTM", "ISOLATED");
            await ConnectForTrading();
            var instrument = Known("BTCUSDT.PERP");
            // The private futures stream must be subscribed before the order goes out.
            await Until(() => _server.SubscriberCount("/contractMarket/tradeOrders") == 1, "the private futures stream");
            var account = ScopedAccount("kucoin:futures:USDT");

            var order = new Order { Instrument = instrument, OrderAction = OrderAction.Buy, OrderType = OrderType.Market, Quantity = 2, Leverage = 5 };
            await account.SubmitPreparedOrderAsync(order, instrument);
            await Until(() => order.OrderState == OrderState.Filled, "the futures fill");
            // The margin mode is taken from the server's setting for the symbol, with position
            // side "BOTH" and the futures USDT scope.
            Assert.Equal(("ISOLATED", "BOTH", "kucoin:futures:USDT"), (order.MarginMode, order.ProviderPositionSide, order.ProviderScopeKey));
            Assert.Equal(2, order.FilledQuantity);

            await Until(() => account.Positions.Any(position => position.Quantity == 2), "the position");
            var position = account.Positions.Single();
            // The entry is the ask, 40001. The notional is 2 contracts × 0.001 multiplier × 40001
            // = 80.002. At the 0.0006 taker rate the fee is 0.048, and at leverage 5 the margin is
            // 80.002 / 5 = 16.0004.
            Assert.Equal((MarketPosition.Long, 40001.0, "ISOLATED", 5), (position.MarketPosition, position.AverageEntryPrice, position.MarginMode, position.Leverage));
            // The available balance loses the taker fee and the position's margin: 5000 - 0.048 - 16.0004.
            await Until(() => Math.Abs(account.ExternalAvailableBalance.GetValueOrDefault() - 4983.9516) < 0.001, "the balance after the fill");

            // Leverage above the contract's maximum is refused by preflight.
            var tooLeveraged = new Order { Instrument = instrument, OrderAction = OrderAction.Buy, OrderType = OrderType.Market, Quantity = 1, Leverage = 125 };
            // 125 exceeds the contract's maximum leverage of 100, so preflight refuses the order.
            var refused = await Assert.ThrowsAsync<OrderRoutingException>(() => account.SubmitPreparedOrderAsync(tooLeveraged, instrument));
            Assert.Equal(nameof(KucoinOrderPreflightError.LeverageAboveMaximum), refused.ProviderCode);

            // Futures orders cannot be changed in place.
            Assert.Equal(OrderOperationSupport.Submit | OrderOperationSupport.Cancel | OrderOperationSupport.ReconcileByClientOrderId,
                Client.GetOrderOperationSupport(order));
        }

        [Fact]
        public async Task DisconnectAndConnect_ThenAFuturesFill_ThePositionAndBalanceFollow()
        {
            Store("XBTUSDTM", "BTCUSDT.PERP", KucoinMarketType.Futures);
            _server.SetOrderBook("XBTUSDTM", new[] { (40000m, 100m) }, new[] { (40001m, 100m) });
            // Connecting twice with a disconnect in between checks that a second session
            // subscribes again and routes fills to the same account.
            await ConnectForTrading();
            await _kucoin.DisconnectAsync();
            await ConnectForTrading();
            await Until(() => _server.SubscriberCount("/contractMarket/tradeOrders") == 1, "the new session's futures stream");
            var account = ScopedAccount("kucoin:futures:USDT");

            var order = new Order { Instrument = Known("BTCUSDT.PERP"), OrderAction = OrderAction.Buy, OrderType = OrderType.Market, Quantity = 2, Leverage = 5 };
            await account.SubmitPreparedOrderAsync(order, order.Instrument);

            await Until(() => account.Positions.Any(position => position.Quantity == 2), "the position");
            await Until(() => account.ExternalAvailableBalance < 5000, "the balance after the fill");
        }

        [Fact]
        public async Task DisconnectAndConnect_APaperLimitPlacedBefore_FillsAtTheNewSessionsPrice()
        {
            Store("BTC-USDT", "BTCUSDT", KucoinMarketType.Spot);
            await ConnectForTrading();
            // The local paper account belongs to the same connection.
            var paper = Session.Instance.Accounts.Single(account => ReferenceEquals(account.Connection, _kucoin) && account.AccountType == AccountType.LocalPaper);
            var order = new Order { Instrument = Known("BTCUSDT"), OrderAction = OrderAction.Buy, OrderType = OrderType.Limit, Quantity = 0.01, LimitPrice = 29900 };
            await paper.SubmitPreparedOrderAsync(order, order.Instrument);
            // Paper fills follow the 1-minute kline feed, which the resting limit order subscribes
            // to.
            await Until(() => _server.SubscriberCount("/market/candles:BTC-USDT_1min") == 1, "the paper price feed");
            await _kucoin.DisconnectAsync();
            await ConnectForTrading();

            await Until(() => _server.SubscriberCount("/market/candles:BTC-USDT_1min") == 1, "the new session's paper price feed");
            // A sell at 29850 is below the 29900 limit, and the fill takes the new session's trade
            // price, not the limit.
            _server.AddTrade("BTC-USDT", 29850m, 0.1m, "sell", DateTime.UtcNow);
            await Until(() => order.OrderState == OrderState.Filled, "the paper fill");
            Assert.Equal(29850, order.FillPrice);
        }

        [Fact]
        public async Task Connect_TheLocalPaperAndSpotAccountsKeepTheirNames()
        {
            // The names are checked only after the client's own account update has arrived, as
            // shown by Realized being set.
            await ConnectForTrading();
            // Only the client's account updates report the realized figure.
            await Until(() => ScopedAccount("kucoin:spot").Realized.HasValue, "the client's spot account update");

            var paper = Session.Instance.Accounts.Single(account => ReferenceEquals(account.Connection, _kucoin) && account.AccountType == AccountType.LocalPaper);
            // The paper account shows the connection name followed by a fixed suffix in
            // parentheses, and the spot account shows the name plus " Spot".
            Assert.Equal($"{_kucoin.Name} (Hyperion Sim)", paper.TradingDisplayName);
            Assert.Equal($"{_kucoin.Name} Spot", ScopedAccount("kucoin:spot").TradingDisplayName);
        }

        [Fact]
        public async Task OpenOrders_PlacedElsewhereAreImported_AndClientOrderIdsReconcile()
        {
            // The order is placed on the server before connecting, and AddExternalOrder returns
            // its exchange id.
            var externalId = _server.AddExternalOrder("BTC-USDT", "sell", 45000m, 0.003m, "placed-on-web");
            Store("BTC-USDT", "BTCUSDT", KucoinMarketType.Spot);

            await ConnectForTrading();

            var account = ScopedAccount("kucoin:spot");
            // Connecting imports the open order into the spot account. Sid holds the exchange id,
            // and Guid holds the order's clientOid.
            var imported = Assert.Single(account.GetOrdersSnapshot());
            Assert.Equal((externalId, "placed-on-web", OrderAction.Sell, OrderType.Limit), (imported.Sid, imported.Guid, imported.OrderAction, imported.OrderType));
            Assert.Equal((0.003, 45000.0, OrderState.Working), (imported.Quantity, imported.LimitPrice, imported.OrderState));

            // A clientOid the exchange knows reconciles as Accepted, with the exchange id and a
            // conclusive result.
            var found = await Client.ReconcileClientOrderAsync(new ClientOrderReconciliationRequest { ClientOrderId = "placed-on-web", Symbol = "BTC-USDT", ProviderScopeKey = "kucoin:spot" });
            Assert.Equal((ClientOrderReconciliationStatus.Accepted, externalId), (found.Status, found.ProviderOrderId));
            Assert.True(found.IsConclusive);
            // An unknown clientOid, asked without a scope key, comes back NotFound and is not
            // conclusive.
            var missing = await Client.ReconcileClientOrderAsync(new ClientOrderReconciliationRequest { ClientOrderId = "never-sent", Symbol = "BTC-USDT" });
            Assert.Equal(ClientOrderReconciliationStatus.NotFound, missing.Status);
            Assert.False(missing.IsConclusive);
        }

        [Fact]
        public async Task InstrumentSearch_ListsTheConnectionsInstruments_WithExactFeesAndDisplayNames()
        {
            await _kucoin.ConnectAsync();
            var instruments = (await _kucoin.GetInstruments()).Cast<KucoinInstrument>().ToList();

            // The rates come from the SetTradeFee values set in InitializeAsync, and the source
            // text names the fee endpoint.
            await Client.EnrichActualFeeRatesAsync(instruments);

            var spot = instruments.Single(instrument => instrument.Symbol == "BTC-USDT");
            Assert.Equal((0.0008, 0.0009), (spot.MakerFeeRate, spot.TakerFeeRate));
            var futures = instruments.Single(instrument => instrument.Symbol == "XBTUSDTM");
            Assert.Equal((0.0002, 0.0006), (futures.MakerFeeRate, futures.TakerFeeRate));
            Assert.Equal("KuCoin Classic account/pair actual fee (/api/v1/trade-fees)", futures.FeeRateSource);

            // The grid shows XBT contracts under BTC names and keeps the KuCoin symbol for requests.
            Assert.Equal("BTCUSDT.PERP", KucoinInstrumentManager.GetDisplaySymbol(futures, futures.Symbol));
            // NormalizeInstrumentForDisplay shows an XBT contract under its BTC name. It keeps the
            // KuCoin symbol as LocalSymbol and sets the settlement currency.
            var displayed = KucoinInstrumentManager.NormalizeInstrumentForDisplay(new Instrument { Symbol = "XBTUSDTM", DpId = "XBTUSDTM", Type = "FUTURE" })!;
            Assert.Equal(("BTCUSDT.PERP", "XBTUSDTM", "USDT"), (displayed.Symbol, displayed.LocalSymbol, displayed.Currency));
        }

        [Fact]
        public void FeeRates_SentAsJsonNumbers_AreReadTheSameOnADecimalCommaMachine()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // de-DE writes decimals with a comma, so a culture-sensitive parse of "0.0002"
                // would not give 0.0002.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                var rate = KucoinClassicFeeRateParser.ParseFutures(JObject.Parse("{\"data\":{\"symbol\":\"XBTUSDTM\",\"makerFeeRate\":0.0002,\"takerFeeRate\":0.0006}}"));

                Assert.Equal((0.0002, 0.0006), (rate!.MakerFeeRate, rate.TakerFeeRate));
            }
            finally
            {
                // Restored in finally, so a failed assertion cannot leave the comma culture on
                // this thread for later tests.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public async Task InstrumentSearch_WithoutPrivateAccess_SaysWhyFeesAreMissing()
        {
            // Empty key, secret and passphrase give a connection without private access. It never
            // connects, so its instruments come from the public listing alone.
            var anonymous = NewConnection("", "", "");
            var instruments = (await anonymous.GetInstruments()).Cast<KucoinInstrument>().ToList();

            await ((KucoinClient)anonymous.Client).EnrichActualFeeRatesAsync(instruments);

            Assert.All(instruments, instrument =>
            {
                // Without a validated private account every rate stays 0, and the source text says
                // why.
                Assert.Equal(0, instrument.TakerFeeRate);
                Assert.Equal("Unavailable: a validated KuCoin Classic private account is required for exact fee lookup", instrument.FeeRateSource);
            });
        }
    }
}
