/*
 * Tests for the trading core's shared services, each test driving the real singletons or static
 * helpers and asserting what they leave behind. The xUnit "Session" collection groups the classes
 * that touch process-wide state so they never run in parallel: the strategy run coordinator, the
 * recent-instrument list and its file, the template folder, the session's instrument map and
 * database, and its account list. The account tests use a recording provider client: they push
 * provider events into an account and inspect the requests it sends back. The mapper tests convert
 * provider instrument models into stored instruments and read their serialized provider data back.
 */
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Binance.Enums;
using GalteVan.Core.DataProviders.Binance.Models;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Hyperliquid;
using GalteVan.Core.DataProviders.Hyperliquid.Enums;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Rithmic.Models;
using GalteVan.Core.Enums;
using GalteVan.Core.Helpers;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Managers;
using GalteVan.Core.Market;
using GalteVan.Core.ViewModels.DataSeries;
using GalteVan.Core.ViewModels.Instruments;
using GalteVan.Model.Model;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace GalteVan.Tests
{
    /// <summary>
    /// Shares the "Session" collection because the coordinator is a process-wide singleton; a
    /// parallel test holding a lease would make TryStart fail here.
    /// </summary>
    [Collection("Session")]
    public class StrategyRunCoordinatorTests
    {
        [Fact]
        public async Task OneRunAtATime_StopByOwner_MaintenanceWaitsForTheRunningStrategy()
        {
            // Instance is shared across tests, so the test first waits until any earlier run or
            // maintenance lease has finished before asserting that the runtime is free.
            var coordinator = StrategyRunCoordinator.Instance;
            await coordinator.WaitForIdleAsync();
            var owner = new object();

            // A blank display name falls back to the mode's name, so "  " yields "Backtest". Once
            // started, IsAvailable turns false until the lease ends.
            Assert.True(coordinator.TryStart(owner, StrategyRunMode.Backtest, "  ", out var lease, out _));
            Assert.Equal("Backtest", lease.DisplayName);
            Assert.False(coordinator.IsAvailable);

            // A second run is refused and told who holds the runtime.
            Assert.False(coordinator.TryStart(new object(), StrategyRunMode.Live, "Live", out var refused, out var busy));
            // A refused start gives a null lease but reports the holder through the busy output.
            // Its RunId matching the lease's proves callers can see which run blocks them.
            Assert.Null(refused);
            Assert.Equal(lease.RunId, busy.RunId);

            // Only the owner can stop the run; stopping cancels its token, and the run ends when
            // its lease completes.
            await coordinator.StopAsync(new object());
            // A stop from any other object is a no-op. Ownership is by reference, so a fresh
            // object never matches the starting owner.
            Assert.False(lease.CancellationToken.IsCancellationRequested);
            // The owner's stop cancels the token at once and moves the run to CancelRequested. The
            // returned task stays pending until the lease itself is disposed.
            Task stopped = coordinator.StopAsync(owner);
            Assert.True(lease.CancellationToken.IsCancellationRequested);
            Assert.Equal(StrategyRunState.CancelRequested, coordinator.Current.State);
            Assert.False(stopped.IsCompleted);

            // A compile waits for the running strategy, and no new run starts meanwhile.
            Task<StrategyRunLease> maintenance = coordinator.AcquireMaintenanceAsync(new object(), "Compile");
            // Maintenance is queued rather than refused while a run is active. Only one
            // maintenance request may wait at a time, and a second throws at once.
            Assert.False(maintenance.IsCompleted);
            await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.AcquireMaintenanceAsync(new object(), "Second compile"));
            // Taken before the run ends, so it proves that idle means no run and no maintenance
            // lease, not just "the strategy stopped".
            Task idle = coordinator.WaitForIdleAsync();

            // MarkDraining moves the state to Draining without ending the run. Only Dispose
            // completes it, which records Stopped as LastTerminal and resets the lease's RunId to
            // 0.
            lease.MarkDraining();
            Assert.Equal(StrategyRunState.Draining, coordinator.Current.State);
            lease.Dispose();
            await stopped;
            Assert.Equal(StrategyRunState.Stopped, coordinator.LastTerminal.State);
            Assert.Equal(0, lease.RunId);

            // The queued maintenance gets its lease once the run ends. The five-second timeout
            // turns a hang into a failure instead of a stuck test run.
            using (StrategyRunLease compile = await maintenance.WaitAsync(TimeSpan.FromSeconds(5)))
            {
                Assert.Equal(StrategyRunMode.CompileMaintenance, compile.Mode);
                // While the compile lease is held, the runtime is still busy: idle stays pending
                // and TryStart is refused even for the earlier owner.
                Assert.False(idle.IsCompleted);
                Assert.False(coordinator.TryStart(owner, StrategyRunMode.Live, "Live", out _, out _));
            }

            await idle.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(coordinator.IsAvailable);
            // CompileMaintenance is reachable only through AcquireMaintenanceAsync; passing it to
            // TryStart is rejected as an out-of-range mode.
            Assert.Throws<ArgumentOutOfRangeException>(() => coordinator.TryStart(owner, StrategyRunMode.CompileMaintenance, "x", out _, out _));
        }

        [Fact]
        public async Task CancelledMaintenanceRequest_LeavesTheRuntimeFree()
        {
            var coordinator = StrategyRunCoordinator.Instance;
            await coordinator.WaitForIdleAsync();
            var owner = new object();
            Assert.True(coordinator.TryStart(owner, StrategyRunMode.Live, "Live", out var lease, out _));

            using var cancel = new CancellationTokenSource();
            // The owner of the running strategy is reused here to show that cancelling the wait
            // needs no help from the run.
            Task<StrategyRunLease> waiting = coordinator.AcquireMaintenanceAsync(owner, "Compile", cancel.Token);
            cancel.Cancel();
            // A cancelled wait throws OperationCanceledException and must not leave a pending
            // maintenance claim behind. Otherwise the runtime could never become available again
            // after the run.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);

            // Completion is first-wins: the later Stopped call is ignored, so LastTerminal keeps
            // Failed.
            lease.Complete(StrategyRunState.Failed);
            lease.Complete(StrategyRunState.Stopped);
            Assert.Equal(StrategyRunState.Failed, coordinator.LastTerminal.State);
            Assert.True(coordinator.IsAvailable);
        }
    }

    [Collection("Session")]
    public class RecentInstrumentsAndTemplatesTests
    {
        [Fact]
        public void RecentInstruments_AreStoredNewestFirst_DeduplicatedByProviderIdentity_AndReadBack()
        {
            var manager = RecentInstrumentsManager.Instance;
            manager.ClearRecentInstruments();

            // The first four adds trace the ordering rule: BTC:1, then ETH:1 in front, then XBT:1
            // replaces BTC:1 and moves to the front, then ETH:2 goes in front. The result is
            // ETH:2, XBT:1, ETH:1.
            manager.AddRecentInstrument("BTC", "Spot", 1, "BTC-USDT", "BTC-USDT");
            // The Instrument overload records the same fields as the string overload.
            manager.AddRecentInstrument(new Instrument { Symbol = "ETH", Exchanges = "Spot", ConnectionId = 1 });
            // Same provider identity under another display symbol replaces the first entry.
            manager.AddRecentInstrument("XBT", "SPOT", 1, null, "btc-usdt");
            // Another connection keeps its own entry.
            manager.AddRecentInstrument("ETH", "Spot", 2);

            var recent = manager.GetRecentInstruments();
            Assert.Equal(new[] { "ETH:2", "XBT:1", "ETH:1" }, recent.Select(item => $"{item.Symbol}:{item.ConnectionId}"));

            // Twelve more adds on connection 3 prove the list is capped at ten. The oldest entries
            // drop off, including all earlier ones, and the newest add, S11, sits first.
            for (int i = 0; i < 12; i++)
                manager.AddRecentInstrument("S" + i, "X", 3);
            Assert.Equal(10, manager.GetRecentInstruments().Count);
            Assert.Equal("S11", manager.GetRecentInstruments()[0].Symbol);

            // Rebuilds the path the manager persists to. StartsWith guards that
            // LocalApplicationData resolves under TestHome.Home, so the test never writes into a
            // real user profile.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteVan", "RecentInstruments.json");
            Assert.StartsWith(TestHome.Home, file);
            // Every add is written through to the file immediately, so the stored order matches
            // the in-memory order without any explicit save call.
            var stored = JsonConvert.DeserializeObject<List<RecentInstrument>>(File.ReadAllText(file));
            Assert.Equal(manager.GetRecentInstruments().Select(item => item.Symbol), stored.Select(item => item.Symbol));

            // A new manager reads the same list back from the file.
            var reloaded = (RecentInstrumentsManager)Activator.CreateInstance(typeof(RecentInstrumentsManager), nonPublic: true);
            // The private constructor is invoked directly because Instance is a singleton; a
            // second instance built this way proves the list survives a restart by loading from
            // the file.
            Assert.Equal(stored.Select(item => item.Symbol), reloaded.GetRecentInstruments().Select(item => item.Symbol));
        }

        [Fact]
        public void StrategyTemplates_AreWrittenListedAndMigratedFromTheLegacyFolder()
        {
            // Same guard as the recent list: templates must live under the test home before the
            // test writes into the folder.
            Assert.StartsWith(TestHome.Home, StrategyTemplateFileStore.DirectoryPath);
            Directory.CreateDirectory(StrategyTemplateFileStore.LegacyDirectoryPath);
            // A plain .json file in the legacy folder stands for an older template; it must appear
            // in the listing below without being rewritten by the test.
            File.WriteAllText(Path.Combine(StrategyTemplateFileStore.LegacyDirectoryPath, "Legacy.json"), "{\"legacy\":1}");

            // Name sanitizing traced: " Scalper/Fast. " is trimmed, the trailing dot dropped, "/"
            // replaced by "_", and the template suffix appended, giving
            // "Scalper_Fast.hxstrategy.json".
            Assert.True(StrategyTemplateFileStore.TryWrite(" Scalper/Fast. ", "{\"v\":1}", overwrite: false, out string path));
            Assert.Equal("Scalper_Fast.hxstrategy.json", Path.GetFileName(path));
            // Passing the full file name resolves to the same file. With overwrite false the call
            // still reports success but keeps the first content, which the next assertion checks.
            Assert.True(StrategyTemplateFileStore.TryWrite("Scalper_Fast.hxstrategy.json", "{\"v\":2}", overwrite: false, out _));
            Assert.Equal("{\"v\":1}", File.ReadAllText(path));
            Assert.True(StrategyTemplateFileStore.TryWrite("Scalper_Fast", "{\"v\":2}", overwrite: true, out _));
            Assert.Equal("{\"v\":2}", File.ReadAllText(path));

            // The listing merges the current and legacy folders and sorts by display name, which
            // strips the suffix: "Legacy" then "Scalper_Fast".
            var files = StrategyTemplateFileStore.EnumerateTemplateFiles();
            Assert.Equal(new[] { "Legacy", "Scalper_Fast" }, files.Select(StrategyTemplateFileStore.GetDisplayName));
            Assert.True(files.All(StrategyTemplateFileStore.IsTemplateFile));
            // A sibling folder whose path merely starts with the template folder's path is not
            // inside it, so the check compares whole directory paths rather than string prefixes.
            Assert.False(StrategyTemplateFileStore.IsTemplateFile(Path.Combine(StrategyTemplateFileStore.DirectoryPath + "Old", "x.hxstrategy.json")));
            // A name with nothing left after sanitizing falls back to the default template file
            // name.
            Assert.Equal("StrategyTemplate.hxstrategy.json", StrategyTemplateFileStore.EnsureFileName(" ... "));
        }
    }

    [Collection("Session")]
    public class InstrumentIdentityTests
    {
        [Fact]
        public void Key_UsesConnectionMarketExchangeAndProviderSymbol_KucoinIgnoresExchange()
        {
            // Identity ignores case and surrounding whitespace and normalizes the market type, so
            // "SPOT" and "Spot market" match. The provider symbol comes from Symbol or DpId,
            // whichever is set.
            var spot = new Instrument { ConnectionId = 1, Type = "SPOT", Exchanges = "NYSE", Symbol = "btc-usdt " };
            var same = new Instrument { ConnectionId = 1, Type = "Spot market", Exchanges = "nyse", DpId = "BTC-USDT" };
            var otherExchange = new Instrument { ConnectionId = 1, Type = "SPOT", Exchanges = "LSE", Symbol = "BTC-USDT" };
            Assert.True(InstrumentProviderIdentity.Equals(spot, same));
            Assert.False(InstrumentProviderIdentity.Equals(spot, otherExchange));
            // Known swap-like type words map to FUTURES; an unrecognized type is kept,
            // upper-cased, as its own market type.
            Assert.Equal("FUTURES", InstrumentProviderIdentity.GetMarketType(new Instrument { Type = "Perpetual swap" }));
            Assert.Equal("PERPX", InstrumentProviderIdentity.GetMarketType(new Instrument { Type = "perpx" }));

            // When ProviderData holds KucoinInstrument XML, the exchange drops out of the key, so
            // rows that differ only in Exchanges, or name the symbol through LocalSymbol, are one
            // instrument.
            var kucoinA = new Instrument { ConnectionId = 4, Type = "SPOT", Exchanges = "KuCoin", Symbol = "BTC-USDT", ProviderData = "<KucoinInstrument><Symbol>BTC-USDT</Symbol></KucoinInstrument>" };
            var kucoinB = new Instrument { ConnectionId = 4, Type = "SPOT", Exchanges = "Other", LocalSymbol = "BTC-USDT", ProviderData = "<KucoinInstrument />" };
            Assert.True(InstrumentProviderIdentity.Equals(kucoinA, kucoinB));
        }

        [Fact]
        public void Distinct_ExceptExisting_Preferred_AndMergedRow()
        {
            // Four rows of one contract on connection 1 with differing completeness. blank has no
            // symbol at all and so has no provider identity.
            var legacy = new Instrument { Id = 3, ConnectionId = 1, Type = "FUTURE", Symbol = "ESZ5", Description = "legacy" };
            var rich = new Instrument
            {
                Id = 9, ConnectionId = 1, Type = "FUTURE", Symbol = "ESZ5", DpId = "ESZ5", LocalSymbol = "ESZ5",
                Multiplier = 0, ProviderData = "<RithmicInstrument><TickSize>0.25</TickSize><Product>ES</Product></RithmicInstrument>"
            };
            var withMultiplier = new Instrument { Id = 5, ConnectionId = 1, Type = "FUTURE", Symbol = "ESZ5", Multiplier = 50, Currency = "USD" };
            var blank = new Instrument { Id = 6, ConnectionId = 1, Type = "FUTURE" };

            // The row carrying provider data wins regardless of position. Without it, legacy is
            // still preferred over withMultiplier, so list order alone does not decide.
            Assert.Same(rich, InstrumentProviderIdentity.SelectPreferred(new[] { legacy, withMultiplier, rich }));
            Assert.Same(legacy, InstrumentProviderIdentity.SelectPreferred(new[] { withMultiplier, legacy }));

            // The merge starts from the preferred row (Id 9, provider data) and fills its gaps
            // from the others. rich's Multiplier of 0 counts as missing, so 50 and "USD" come from
            // withMultiplier.
            var merged = InstrumentProviderIdentity.CreateMergedPreferred(new[] { legacy, withMultiplier, rich });
            Assert.Equal(9, merged.Id);
            Assert.Equal(50, merged.Multiplier);
            Assert.Equal("USD", merged.Currency);
            Assert.Equal(rich.ProviderData, merged.ProviderData);
            Assert.Throws<ArgumentException>(() => InstrumentProviderIdentity.CreateMergedPreferred(new Instrument[0]));

            // Null and identity-less rows are dropped and the three ESZ5 rows collapse to the
            // preferred one.
            var distinct = InstrumentProviderIdentity.Distinct(new[] { legacy, rich, withMultiplier, blank, null });
            Assert.Same(rich, Assert.Single(distinct));

            var newRow = new Instrument { ConnectionId = 1, Type = "FUTURE", Symbol = "NQZ5" };
            // withMultiplier is removed because legacy already has its identity. The duplicated
            // newRow appears once, so the result is also de-duplicated.
            var added = InstrumentProviderIdentity.ExceptExisting(new[] { legacy }, new[] { withMultiplier, newRow, newRow });
            Assert.Same(newRow, Assert.Single(added));
        }

        [Fact]
        public void MenuGrouping_SplitsPerpsDeliverySpotAndOther_OneEntryPerIdentity()
        {
            // Rows chosen to hit each menu bucket. Ids 1 and 7 share an identity, and Id 8 has
            // only a blank symbol.
            var rows = new[]
            {
                new Instrument { Id = 1, ConnectionId = 1, Symbol = "BTC/USDT", Type = "SPOT", Currency = "USDT" },
                new Instrument { Id = 2, ConnectionId = 1, Symbol = "XBTUSDTM", Type = "FUTURE", Currency = "" },
                new Instrument { Id = 3, ConnectionId = 1, Symbol = "ESZ25", Type = "FUTURE", Currency = "USD" },
                new Instrument { Id = 4, ConnectionId = 1, Symbol = "ETHUSDCM", Type = "FUTURE", Currency = "USDC" },
                new Instrument { Id = 5, ConnectionId = 1, Symbol = "AAPL", Type = "STK" },
                new Instrument { Id = 6, ConnectionId = 1, Symbol = "MISC" },
                new Instrument { Id = 7, ConnectionId = 1, Symbol = "BTC/USDT", Type = "SPOT", Currency = "USDT", DpId = "BTC/USDT" },
                new Instrument { Id = 8, ConnectionId = 1, Symbol = " " }
            };

            // Per the assertions: XBTUSDTM with empty currency still lands under USDT perps, ESZ25
            // with USD under delivery futures, STK under Stocks, and no type under Other. Headers
            // come out in a fixed bucket order rather than input order.
            var groups = InstrumentMenuGrouper.GroupForMenu(rows.Select(row => new InstrumentViewModel(row)));

            Assert.Equal(new[] { "Perps - USDT", "Perps - USDC", "Futures - Delivery", "Spot - USDT", "Stocks", "Other" }, groups.Select(group => group.Header));
            // Only Id 7 is listed for the duplicated spot identity, consistent with preferring the
            // row that carries a DpId; the blank-symbol row produces no entry anywhere.
            Assert.Equal(7, Assert.Single(groups.Single(group => group.Header == "Spot - USDT").Instruments).Id);
            // A null sequence yields an empty grouping rather than throwing.
            Assert.Empty(InstrumentMenuGrouper.GroupForMenu(null));
        }
    }

    [Collection("Session")]
    public class DataSeriesInstrumentResolverTests
    {
        [Fact]
        public async Task Resolve_KeepsMatchingInstrument_LooksUpOthersThroughTheSession_FailsWhenUnknown()
        {
            var current = new Instrument { Symbol = "ESZ5", ConnectionId = 1 };
            // The current instrument is kept when its symbol matches the requested one after
            // trimming and ignoring case, without consulting the session.
            var keep = new DataSeriesParamsViewModel { Symbol = " esz5 ", Instrument = current };
            Assert.Same(current, await DataSeriesInstrumentResolver.ResolveRequiredAsync(keep));

            // Known to the session: taken and written back to the parameters.
            var known = new Instrument { Symbol = "NQZ5", ConnectionId = 7 };
            // Session instruments are keyed "connectionId:symbol". A session hit replaces a
            // mismatched current instrument and is written back to the parameters object.
            Session.Instance.Instruments["7:NQZ5"] = known;
            var preset = new DataSeriesParamsEmpty { Symbol = "nqz5", Instrument = current };
            Assert.Same(known, await DataSeriesInstrumentResolver.ResolveRequiredAsync(preset));
            Assert.Same(known, preset.Instrument);

            // Stored in the database only: read and remembered by the session.
            using (var context = Session.Instance.DbContextFactory.GetContext())
            {
                // The connection is saved first so its generated Id exists for the instrument's
                // ConnectionId foreign key.
                var connection = new Connection { Name = "Stored instruments", DataProviderId = 7 };
                context.Connections.Add(connection);
                context.SaveChanges();
                context.Instruments.Add(new Instrument { Symbol = "CLZ5", LocalSymbol = "CLZ5", ConnectionId = connection.Id, Type = "Future" });
                context.SaveChanges();
            }
            var stored = new DataSeriesParamsViewModel { Symbol = "clz5" };
            // Found in neither the parameters nor the session map, the instrument is read from the
            // database, matched case-insensitively, assigned to the parameters and added to the
            // session map.
            var resolved = await DataSeriesInstrumentResolver.ResolveRequiredAsync(stored);
            Assert.Equal("CLZ5", resolved.Symbol);
            Assert.Same(resolved, stored.Instrument);
            Assert.Contains(resolved, Session.Instance.Instruments.Values);

            var unknown = new DataSeriesParamsViewModel { Symbol = "NOPE1", Instrument = current };
            // A failed lookup throws and leaves the previously assigned instrument untouched;
            // parameters with no symbol fail the same way.
            await Assert.ThrowsAsync<InvalidOperationException>(() => DataSeriesInstrumentResolver.ResolveRequiredAsync(unknown));
            Assert.Same(current, unknown.Instrument);
            await Assert.ThrowsAsync<InvalidOperationException>(() => DataSeriesInstrumentResolver.ResolveRequiredAsync(new DataSeriesParamsEmpty()));
        }
    }

    [Collection("Session")]
    public class AccountTests
    {
        [Fact]
        public async Task Account_RoutesOrdersThroughItsConnection_AndFollowsProviderUpdates()
        {
            var client = new RecordingClient();
            // The Id is unusual on purpose, so the single-account lookup below cannot pick up an
            // account created by another test.
            var connection = new TestConnection(client) { Id = 901, Name = "Broker 901", DataProvider = "Test" };
            // Setting IsConnected is what creates the account. IsBrokerSupported on TestConnection
            // makes that a Broker account registered in Session.Instance.Accounts.
            connection.IsConnected = true;

            // Connecting creates the broker account the connection supports.
            var account = Session.Instance.Accounts.Single(candidate => ReferenceEquals(candidate.Connection, connection));
            Assert.Equal(AccountType.Broker, account.AccountType);
            Assert.True(account.IsActive);
            Assert.Same(account, Session.Instance.GetAccount(connection));
            // Set before submitting because the request carries it and incoming provider reports
            // are filtered by it.
            account.ExternalAccountId = "ACC-1";

            var changes = new List<(OrderChangeAction Action, OrderState State)>();
            account.OnOrdersChanged += (_, e) => changes.Add((e.ChangeAction, e.Orders[0].OrderState));

            var order = new Order { Quantity = 2, OrderType = OrderType.Limit, LimitPrice = 100, OrderAction = OrderAction.Buy };
            var instrument = new Instrument { Symbol = "ESZ5", ConnectionId = 901 };
            // The submit binds the instrument to the order and sends one SubmitOrderRequest. It
            // raises Add when the order is tracked and Update when its state turns Submitted.
            await account.SubmitPreparedOrderAsync(order, instrument);

            var sent = Assert.IsType<SubmitOrderRequest>(Assert.Single(client.Requests));
            Assert.Same(order, sent.Order);
            Assert.Equal("ACC-1", sent.ExternalAccountId);
            Assert.Same(instrument, order.Instrument);
            Assert.Equal(new[] { OrderChangeAction.Add, OrderChangeAction.Update }, changes.Select(change => change.Action));
            Assert.Equal(OrderState.Submitted, order.OrderState);

            // The provider's report for this account updates the tracked order; another account's is ignored.
            client.OrderStatusChanged(client, new OrderStatusChangedResponse { Order = new Order { Guid = "other", OrderState = OrderState.Working }, ExternalAccountId = "ACC-2" });
            // The matching report finds the tracked order by Guid and copies state, fill and
            // RealGuid onto the same object. The account id matches despite its case, "acc-1"
            // against "ACC-1".
            client.OrderStatusChanged(client, new OrderStatusChangedResponse
            {
                Order = new Order { Guid = order.Guid, RealGuid = "X1", OrderState = OrderState.Filled, FilledQuantity = 2, FillPrice = 101 },
                ExternalAccountId = "acc-1"
            });
            Assert.Same(order, Assert.Single(account.GetOrdersSnapshot()));
            Assert.Equal(OrderState.Filled, order.OrderState);
            Assert.Equal(101, order.FillPrice);
            Assert.Equal("X1", order.RealGuid);

            // A filled order is final: changing or cancelling it sends nothing.
            account.ChangeOrderPrice("X1", 105);
            account.CancelOrder(order.Guid);
            Assert.Single(client.Requests);

            var positions = new List<PositionChangeAction>();
            account.OnPositionsChanged += (_, e) => positions.Add(e.ChangeAction);
            // A new non-flat position raises Add; the flat, zero-quantity report for the same
            // instrument raises Remove and drops it from the snapshot.
            client.PositionChanged(client, new PositionChangedResponse { Position = new Position { Instrument = instrument, Quantity = 2, MarketPosition = MarketPosition.Long, AverageEntryPrice = 101, ExchangeMarginRequirement = 500 } });
            client.PositionChanged(client, new PositionChangedResponse { Position = new Position { Instrument = instrument, Quantity = 0, MarketPosition = MarketPosition.Flat } });
            Assert.Equal(new[] { PositionChangeAction.Add, PositionChangeAction.Remove }, positions);
            Assert.Empty(account.GetPositionsSnapshot());

            // Worked numbers: TotalPnL = Realized 20 + Unrealized -5 = 15; Equity =
            // StartingCapital 1000 + 15 = 1015; buying power equals equity here. The display shows
            // two decimals plus the currency code.
            client.AccountChanged(client, new AccountChangedResponse { StartingCapital = 1000, Realized = 20, Unrealized = -5, ExternalAccountCurrency = "USDT" });
            Assert.Equal(15, account.TotalPnL);
            Assert.Equal(1015, account.Equity);
            Assert.Equal(1015, account.BuyingPower);
            Assert.Equal("1,015.00 USDT", account.BalanceDisplay);

            // After unsubscribing, provider updates no longer reach the account.
            account.UnsubscribeServer(connection);
            // The null-conditional guards against unsubscribing having cleared the handler; either
            // way Realized must stay at 20.
            client.AccountChanged?.Invoke(client, new AccountChangedResponse { Realized = 99 });
            Assert.Equal(20, account.Realized);

            // Going offline does not deactivate an existing account.
            connection.IsConnected = false;
            Assert.True(account.IsActive);
        }

        [Fact]
        public async Task WorkingOrder_ChangeAndCancel_AreSentToTheProvider_LocalPaperNeverRoutes()
        {
            var client = new RecordingClient();
            var connection = new TestConnection(client) { Id = 902, Name = "Broker 902" };
            // Built directly instead of through the session, so InitConnection alone must wire it
            // to the client.
            var account = new Account { AccountType = AccountType.Broker };
            account.InitConnection(connection);

            var order = new Order { Quantity = 1, OrderType = OrderType.StopMarket, StopPrice = 90 };
            // A null instrument is accepted, so routing needs only the connection.
            await account.SubmitPreparedOrderAsync(order, null);
            // For a StopMarket order the price change updates StopPrice, 90 to 95, not the limit
            // price.
            account.ChangeOrderPrice(order.Guid, 95);
            account.ChangeOrderQuantity(order.Guid, 3);
            account.CancelOrder(order.Guid);

            // Request type names with the "OrderRequest" suffix stripped show one request per
            // call, in call order.
            Assert.Equal(new[] { "Submit", "Change", "Change", "Cancel" }, client.Requests.Select(request => request.GetType().Name.Replace("OrderRequest", string.Empty)));
            Assert.Equal(95, order.StopPrice);
            Assert.Equal(3, order.Quantity);
            // A cancel only marks the order CancelPending; the provider's report would make it
            // final.
            Assert.Equal(OrderState.CancelPending, order.OrderState);

            // The client's faulted task surfaces as an InvalidOperationException from the submit
            // and leaves the order Rejected; the failed request is not recorded.
            client.FailSubmit = true;
            var rejected = new Order { Quantity = 1 };
            await Assert.ThrowsAsync<InvalidOperationException>(() => account.SubmitPreparedOrderAsync(rejected, null));
            Assert.Equal(OrderState.Rejected, rejected.OrderState);

            var paper = new Account { AccountType = AccountType.LocalPaper };
            paper.InitConnection(connection);
            int sent = client.Requests.Count;
            // A LocalPaper account never calls the client: the count taken before stays the same,
            // and the cancel takes effect locally as Cancelled at once.
            var paperOrder = await paper.SubmitPreparedOrderAsync(new Order { Quantity = 1 }, null);
            paper.CancelOrder(paperOrder.Guid);
            Assert.Equal(sent, client.Requests.Count);
            Assert.Equal(OrderState.Cancelled, paperOrder.OrderState);
        }

        [Fact]
        public void MapHistoricalCandle_FillsMissingValuesAndKeepsProvenance()
        {
            // Volume is null on purpose, to check that a missing value maps to 0 while the other
            // values pass through.
            var candle = Session.MapHistoricalCandle(new StoredCandle
            {
                Time = new DateTime(2025, 1, 2, 10, 0, 0),
                Open = 1, High = 3, Low = 0.5, Close = 2, Volume = null, BidVolume = 4, Count = 7, IsClosed = true,
                Origin = CandleOrigin.Downloaded, QualityFlags = CandleQualityFlags.Repaired
            });

            Assert.Equal(new DateTime(2025, 1, 2, 10, 0, 0), candle.ct);
            // Open, high, low and close pass through unchanged, missing Volume becomes 0,
            // BidVolume is copied, and Count becomes TradeCount.
            Assert.Equal((1d, 3d, 0.5d, 2d, 0d, 4d, 7), (candle.O, candle.H, candle.L, candle.C, candle.V, candle.BidVolume, candle.TradeCount.Value));
            // Because the source also implements IHistoricalCandleProvenance, the mapped candle
            // exposes Origin and QualityFlags through IProvenancedCandle.
            var provenance = Assert.IsAssignableFrom<IProvenancedCandle>(candle);
            Assert.Equal(CandleOrigin.Downloaded, provenance.Origin);
            Assert.Equal(CandleQualityFlags.Repaired, provenance.QualityFlags);
        }

        /// <summary>
        /// Minimal in-memory candle implementing both the candle and the provenance interfaces, so
        /// the mapper sees a stored row with origin data.
        /// </summary>
        private sealed class StoredCandle : IHistoricalCandle, IHistoricalCandleProvenance
        {
            public string Symbol { get; set; }
            public DateTime EventTime { get; set; }
            public DateTime Time { get; set; }
            public DateTime CloseTime { get; set; }
            public string Sequence { get; set; }
            public int? Count { get; set; }
            public double? Open { get; set; }
            public double? High { get; set; }
            public double? Low { get; set; }
            public double? Close { get; set; }
            public double? Volume { get; set; }
            public double? VWAP { get; set; }
            public int? BidVolume { get; set; }
            public int? AskVolume { get; set; }
            public double? ImpVolatility { get; set; }
            public long? OpenInterest { get; set; }
            public bool IsClosed { get; set; }
            public CandleOrigin Origin { get; set; }
            public CandleQualityFlags QualityFlags { get; set; }
        }

        /// <summary>
        /// Connection whose only real behavior is the injected client. Reporting broker support
        /// makes the session create a broker account when it connects.
        /// </summary>
        private sealed class TestConnection : ConnectionBase
        {
            public TestConnection(IDataProviderClient client)
            {
                Client = client;
            }

            public override bool IsBrokerSupported => true;

            public override void Connect()
            {
            }

            public override void Disconnect()
            {
            }

            public override IInstrumentManager CreateInstrumentManager() => null;
        }

        /// <summary>
        /// Fake provider client: order calls are appended to Requests in call order, the other
        /// calls return empty results, and the three event properties are invoked directly by the
        /// tests to simulate provider pushes.
        /// </summary>
        private sealed class RecordingClient : IDataProviderClient
        {
            public List<IRequest> Requests { get; } = new List<IRequest>();
            public bool FailSubmit { get; set; }
            public string ServerName { get; set; }
            public TimeSpan TimestampOffset { get; set; }
            public string Message { get; set; }
            public bool IsTestMode { get; set; }
            public EventHandler<IResponse> OrderStatusChanged { get; set; }
            public EventHandler<IResponse> PositionChanged { get; set; }
            public EventHandler<IResponse> AccountChanged { get; set; }

            public Task SubmitOrder(IRequest request)
            {
                // Returns a faulted task instead of throwing synchronously, so the account sees
                // the failure the way it would from an asynchronous provider; the rejected request
                // is never stored.
                if (FailSubmit)
                    return Task.FromException(new InvalidOperationException("refused"));
                Requests.Add(request);
                return Task.CompletedTask;
            }

            public Task CancelOrder(IRequest request)
            {
                Requests.Add(request);
                return Task.CompletedTask;
            }

            public Task ChangeOrder(IRequest request)
            {
                Requests.Add(request);
                return Task.CompletedTask;
            }

            public Task<IResponse> TestConnection(IRequest request) => Task.FromResult<IResponse>(null);
            public Task<bool> Connect(IRequest request = null) => Task.FromResult(true);
            public Task<bool> SubscribeToOrderRouting(IRequest request) => Task.FromResult(true);
            public Task<IResponse> GetInstruments(IRequest request = null) => Task.FromResult<IResponse>(null);
            public Task<object> GetInstrument(IRequest request) => Task.FromResult<object>(null);
            public Task<IResponse> FindInstruments(IRequest request) => Task.FromResult<IResponse>(null);
            public Task<IResponse> GetHistoricalData(IRequest request) => Task.FromResult<IResponse>(null);
            public void SubscribeToLive(IRequest request, Action<string, IEnumerable<ICandle>> callback) { }
            public void UnSubscribeFromLive(IRequest request, Action<string, IEnumerable<ICandle>> callback) { }
            public Task InitAccount() => Task.CompletedTask;
            public IRequest GetHistoricalDataRequest(DataSeriesParams dataSeriesParams, DateTime startDate, DateTime endDate) => null;
            public IRequest GetLiveDataRequest(DataSeriesParams dataSeriesParams) => null;
            public Task Disconnect() => Task.CompletedTask;
        }
    }

    public class ProviderInstrumentMapperTests
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so every test gets its own connection with
        /// Id 7; the mapped rows should carry that Id.
        /// </summary>
        private readonly MapperConnection _connection = new MapperConnection { Id = 7 };

        [Fact]
        public void ProviderInstruments_BecomeInstrumentsOfTheConnection_WithTheirProviderData()
        {
            var binance = new BinanceInstrument { Symbol = "ETHUSDT", Type = MarketType.Futures, BaseAsset = "ETH", QuoteAsset = "USDT", TickSize = 0.01 };
            var kucoin = new KucoinInstrument { Symbol = "ETHUSDTM", Type = KucoinMarketType.Futures, BaseAsset = "ETH", QuoteAsset = "USDT", TickSize = 0.05, Multiplier = 0.01 };
            var hyperliquid = new HyperliquidInstrument { Symbol = "SOL", Type = HyperliquidMarketType.Perpetual, Description = "SOL perpetual", TickSize = 0.001, MaxLeverage = 20 };
            var rithmic = new RithmicInstrument { Symbol = "ESZ5", Name = "ES Dec 25", Exchange = "CME", Type = "Future", Product = "ES", Currency = "USD", Multiplier = 50, TickSize = 0.25, TradingHours = "CME US Index Futures ETH" };

            // The view model keeps the original provider object in ProviderData, while its
            // DataModel stores that object serialized to XML.
            var binanceRow = ProviderInstrumentMapper.ToInstrumentViewModel(binance, _connection)!;
            Assert.Same(binance, binanceRow.ProviderData);
            var b = binanceRow.DataModel;
            // For BinanceInstrument the symbol fills Symbol, LocalSymbol and DpId, the description
            // is "base/quote", the market type name goes to Exchanges, Type becomes FUTURE and the
            // multiplier defaults to 1.
            Assert.Equal(("ETHUSDT", "ETHUSDT", "ETHUSDT", 7, "ETH/USDT", "USDT", "Futures", "FUTURE", 1d, "0.01"),
                (b.Symbol, b.LocalSymbol, b.DpId, b.ConnectionId, b.Description, b.Currency, b.Exchanges, b.Type, b.Multiplier, b.PriceIncrements));
            Assert.Equal(MarketType.Futures, Read<BinanceInstrument>(b.ProviderData).Type);

            var k = ProviderInstrumentMapper.ToInstrumentViewModel(kucoin, _connection)!.DataModel;
            // Kucoin futures are renamed "base+quote.PERP" for display, while LocalSymbol and DpId
            // keep the venue symbol for requests; the contract multiplier and tick size carry
            // over.
            Assert.Equal(("ETHUSDT.PERP", "ETHUSDTM", "ETHUSDTM", 7, "ETH/USDT", "ETH", "Futures", "FUTURE", 0.01d, "0.05"),
                (k.Symbol, k.LocalSymbol, k.DpId, k.ConnectionId, k.Description, k.Product, k.Exchanges, k.Type, k.Multiplier, k.PriceIncrements));
            Assert.Equal(("ETHUSDTM", 0.05), (Read<KucoinInstrument>(k.ProviderData).Symbol, Read<KucoinInstrument>(k.ProviderData).TickSize));

            var h = ProviderInstrumentMapper.ToInstrumentViewModel(hyperliquid, _connection)!.DataModel;
            // Hyperliquid rows get USDC as currency although the source sets none, and the symbol
            // doubles as Product.
            Assert.Equal(("SOL", "SOL", "SOL", "SOL", 7, "SOL perpetual", "USDC", "Perpetual", "FUTURE", 1d, "0.001"),
                (h.Symbol, h.LocalSymbol, h.DpId, h.Product, h.ConnectionId, h.Description, h.Currency, h.Exchanges, h.Type, h.Multiplier, h.PriceIncrements));
            Assert.Equal(20, Read<HyperliquidInstrument>(h.ProviderData).MaxLeverage);

            var r = ProviderInstrumentMapper.ToInstrumentViewModel(rithmic, _connection)!.DataModel;
            // For RithmicInstrument the Name becomes LocalSymbol while the description stays the
            // symbol, and Exchange maps to Exchanges.
            Assert.Equal(("ESZ5", "ES Dec 25", "ESZ5", 7, "ESZ5", "CME", "Future", "ES", "USD", 50d, "0.25", "CME US Index Futures ETH"),
                (r.Symbol, r.LocalSymbol, r.DpId, r.ConnectionId, r.Description, r.Exchanges, r.Type, r.Product, r.Currency, r.Multiplier, r.PriceIncrements, r.TradingHours));
            Assert.Equal(("CME", "ES Dec 25"), (Read<RithmicInstrument>(r.ProviderData).Exchange, Read<RithmicInstrument>(r.ProviderData).Name));
        }

        [Fact]
        public void PriceIncrements_AreWrittenWithADecimalPoint_OnADecimalCommaMachine()
        {
            // CurrentCulture is thread-wide, so it is saved and restored in finally; otherwise
            // later tests on the thread would format numbers with a comma.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                // Tick sizes are formatted with the invariant culture, so they keep a decimal
                // point even under a culture that writes a decimal comma.
                Assert.Equal(("0.01", "0.001", "0.25"), (
                    ProviderInstrumentMapper.ToInstrument(new BinanceInstrument { Symbol = "ETHUSDT", TickSize = 0.01 }, _connection)!.PriceIncrements,
                    ProviderInstrumentMapper.ToInstrument(new HyperliquidInstrument { Symbol = "SOL", TickSize = 0.001 }, _connection)!.PriceIncrements,
                    ProviderInstrumentMapper.ToInstrument(new RithmicInstrument { Symbol = "NQZ5", TickSize = 0.25 }, _connection)!.PriceIncrements));
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void KucoinXbtContract_IsShownUnderBtc_AndKeepsTheVenueSymbolForRequests()
        {
            // The XBT base asset appears as BTC in Symbol, Product and Description, while
            // LocalSymbol and DpId keep "XBTUSDTM" so orders and data requests still use the
            // venue's code.
            var xbt = new KucoinInstrument { Symbol = "XBTUSDTM", Type = KucoinMarketType.Futures, BaseAsset = "XBT", QuoteAsset = "USDT", TickSize = 0.1, Multiplier = 0.001 };

            var instrument = ProviderInstrumentMapper.ToInstrument(xbt, _connection)!;

            Assert.Equal(("BTCUSDT.PERP", "XBTUSDTM", "XBTUSDTM", "BTC", "USDT", "BTC/USDT Perpetual (KuCoin: XBTUSDTM)"),
                (instrument.Symbol, instrument.LocalSymbol, instrument.DpId, instrument.Product, instrument.Currency, instrument.Description));
        }

        [Fact]
        public void KucoinXbtDeliveryContract_IsDescribedAsDelivery()
        {
            var xbt = new KucoinInstrument { Symbol = "XBTMZ25", Type = KucoinMarketType.Futures, BaseAsset = "XBT", QuoteAsset = "USD", TickSize = 1, Multiplier = 1 };

            var instrument = ProviderInstrumentMapper.ToInstrument(xbt, _connection)!;

            // This contract gets a ".FUT" symbol and a "Delivery" description instead of ".PERP"
            // and "Perpetual".
            Assert.Equal(("BTCUSD.FUT", "BTC/USD Delivery (KuCoin: XBTMZ25)"), (instrument.Symbol, instrument.Description));
        }

        [Fact]
        public void BlankProviderFields_FallBack_BinanceToTheSymbol_RithmicToSymbolTickSizeAndFuture()
        {
            // With no base asset the description falls back to the symbol; spot maps to Type SPOT
            // and Exchanges "Spot".
            var binance = ProviderInstrumentMapper.ToInstrument(new BinanceInstrument { Symbol = "BTCUSDT", Type = MarketType.Spot, QuoteAsset = "USDT" }, _connection)!;
            Assert.Equal(("BTCUSDT", "SPOT", "Spot"), (binance.Description, binance.Type, binance.Exchanges));

            // LocalSymbol, DpId and Description all default to the symbol, Exchanges is used when
            // Exchange is blank, Type defaults to Future and the tick size fills PriceIncrements.
            var bare = ProviderInstrumentMapper.ToInstrument(new RithmicInstrument { Symbol = "NQZ5", Exchanges = "CME", TickSize = 0.25 }, _connection)!;
            Assert.Equal(("NQZ5", "NQZ5", "NQZ5", "CME", "Future", "0.25"),
                (bare.LocalSymbol, bare.DpId, bare.Description, bare.Exchanges, bare.Type, bare.PriceIncrements));

            // Explicit values take priority: DpId is kept, Exchange beats Exchanges, Type is kept,
            // and a given PriceIncrements string wins over TickSize.
            var explicitValues = ProviderInstrumentMapper.ToInstrument(new RithmicInstrument { Symbol = "CLZ5", DpId = "CLZ5.NYMEX", Exchange = "NYMEX", Exchanges = "CME", Type = "Spread", PriceIncrements = "0.01;0.05", TickSize = 0.25 }, _connection)!;
            Assert.Equal(("CLZ5.NYMEX", "NYMEX", "Spread", "0.01;0.05"),
                (explicitValues.DpId, explicitValues.Exchanges, explicitValues.Type, explicitValues.PriceIncrements));

            // With no tick size the increments fall back to "0.01".
            var noTick = ProviderInstrumentMapper.ToInstrument(new RithmicInstrument { Symbol = "GCZ5" }, _connection)!;
            Assert.Equal("0.01", noTick.PriceIncrements);
        }

        [Fact]
        public void StoredInstrument_IsClonedAndBoundOnlyWhenUnassigned_NullOrUnknownInputMapsToNothing()
        {
            var unassigned = new Instrument { Symbol = "ES", ConnectionId = 0 };
            // An Instrument input is cloned, and the clone gets the connection's Id only because
            // ConnectionId was 0; the original stays unbound.
            var clone = ProviderInstrumentMapper.ToInstrument(unassigned, _connection)!;
            Assert.NotSame(unassigned, clone);
            Assert.Equal((7, 0), (clone.ConnectionId, unassigned.ConnectionId));

            // An instrument already bound to connection 3 keeps that binding.
            var assigned = ProviderInstrumentMapper.ToInstrument(new Instrument { Symbol = "ES", ConnectionId = 3 }, _connection)!;
            Assert.Equal(3, assigned.ConnectionId);

            // Null input, a null connection, or an unrecognized input type such as a plain string
            // all map to null instead of throwing.
            Assert.Null(ProviderInstrumentMapper.ToInstrument(null, _connection));
            Assert.Null(ProviderInstrumentMapper.ToInstrument(new BinanceInstrument { Symbol = "ETHUSDT" }, null));
            Assert.Null(ProviderInstrumentMapper.ToInstrumentViewModel("ETHUSDT", _connection));
        }

        /// <summary>
        /// Reads back the XML stored in an instrument's ProviderData, so the tests can check that
        /// the provider model survives the round trip.
        /// </summary>
        private static T Read<T>(string xml)
        {
            using var reader = new StringReader(xml);
            return (T)new XmlSerializer(typeof(T)).Deserialize(reader)!;
        }

        /// <summary>
        /// Connection that only supplies an Id to the mapper; it reports no broker support and does
        /// nothing on connect or disconnect.
        /// </summary>
        private sealed class MapperConnection : ConnectionBase
        {
            public override bool IsBrokerSupported => false;

            public override void Connect()
            {
            }

            public override void Disconnect()
            {
            }

            public override IInstrumentManager CreateInstrumentManager() => null;
        }
    }
}
