/*
 * Checks the trade copier and the local paper exchange it trades on. TradeCopierTests builds
 * venues: TestConnection objects added to Session.Instance and connected, each with a FakeClient
 * whose SetPrice pushes a candle to the live subscribers. The session's local paper account for
 * that connection fills orders against those prices. Over venues it checks the origin registry,
 * configuration storage under a redirected HOME, the reconciliation journal, and TradeCopierEngine
 * in each copy mode. TradeCopierSessionTests instead loads Binance and Hyperliquid connections
 * from database rows and starts copiers through TradeCopierRunner, with a background loop posting
 * trades to BinanceStandInServer.
 */
using System.Reflection;
using BinanceStandIn;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.DataProviders.Binance;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Hyperliquid;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Core.TradeCopier;
using GalteVan.Model.Model;
using HyperliquidStandIn;
using Microsoft.EntityFrameworkCore;
using HyperliquidConnection = GalteVan.Core.DataProviders.Hyperliquid.Hyperliquid;

namespace GalteVan.Tests
{
    /// <summary>
    /// The session, the origin registry and the copier configuration folder (under HOME) are
    /// process-wide, so the copier tests run apart from the others.
    /// </summary>
    [CollectionDefinition("TradeCopier", DisableParallelization = true)]
    public class TradeCopierCollection
    {
    }

    /// <summary>
    /// Connections connected as the program does, whose local paper accounts trade on the local
    /// paper exchange against prices the test gives through the connection's live data.
    /// </summary>
    [Collection("TradeCopier")]
    public class TradeCopierTests : IDisposable
    {
        /// <summary>
        /// Static and raised through Interlocked, so every venue made in the process gets a
        /// distinct id. Connection names carry the id, so they never clash in the shared session.
        /// </summary>
        private static int _nextConnectionId = 90000;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "GalteVanCopierTests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds every engine a test made, so Dispose can dispose them. Disposing releases the
        /// follower accounts they leased in the registry.
        /// </summary>
        private readonly List<TradeCopierEngine> _engines = new List<TradeCopierEngine>();

        public TradeCopierTests()
        {
            // Exports, backups and the reconciliation journal are written below this folder.
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Engines are disposed before the folder holding their journal is removed.
            foreach (var engine in _engines)
                engine.Dispose();
            try
            {
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }

        // ---- local paper exchange -------------------------------------------------------------

        [Fact]
        public async Task LocalPaperAccount_FillsAgainstConnectionPrices_AndReportsPositionAndProfit()
        {
            var venue = Venue.Connect("Paper");
            // Prices are per symbol and per FakeClient, so this price reaches only this venue's
            // account.
            venue.Feed.SetPrice("XYZ", 100);
            var positionEvents = new List<PositionChangeAction>();
            // Collects only the change kinds, in the order the account raises them.
            venue.Account.OnPositionsChanged += (_, e) => positionEvents.Add(e.ChangeAction);

            // A market order fills during the submit at the last price the feed gave. The returned
            // order is already Filled at 100.
            var buy = await venue.Account.SubmitPreparedOrderAsync(venue.Order(OrderAction.Buy, OrderType.Market, 2), venue.Instrument("XYZ"));

            Assert.Equal(AccountType.LocalPaper, venue.Account.AccountType);
            Assert.Equal(OrderState.Filled, buy.OrderState);
            Assert.Equal(100, buy.FillPrice);
            var position = Assert.Single(venue.Account.GetPositionsSnapshot());
            Assert.Equal((MarketPosition.Long, 2d, 100d), (position.MarketPosition, position.Quantity, position.AverageEntryPrice));

            // Unrealized follows each new price: long 2 from 100 at 110 gives (110 − 100) × 2 =
            // 20.
            venue.Feed.SetPrice("XYZ", 110);
            Assert.Equal(20, venue.Account.Unrealized);

            // Selling the full 2 closes the position. The 20 moves from unrealized to realized,
            // and one Remove event follows the Add of the opening buy.
            await venue.Account.SubmitPreparedOrderAsync(venue.Order(OrderAction.Sell, OrderType.Market, 2), venue.Instrument("XYZ"));
            Assert.Empty(venue.Account.GetPositionsSnapshot());
            Assert.Equal(20, venue.Account.Realized);
            Assert.Equal(0, venue.Account.Unrealized);
            Assert.Equal(new[] { PositionChangeAction.Add, PositionChangeAction.Remove }, positionEvents);
        }

        [Fact]
        public async Task LocalPaperExchange_RestingOrders_FillOnlyWhenThePriceReachesThem()
        {
            var venue = Venue.Connect("Resting");
            venue.Feed.SetPrice("XYZ", 100);
            // At 100, a buy limit at 95 and a buy stop at 105 both rest. So does the short
            // stop-limit, whose stop is 90 and limit 91.
            var limit = await venue.Submit(OrderAction.Buy, OrderType.Limit, 1, limit: 95);
            var stop = await venue.Submit(OrderAction.Buy, OrderType.StopMarket, 1, stop: 105);
            var stopLimit = await venue.Submit(OrderAction.SellShort, OrderType.StopLimit, 1, stop: 90, limit: 91);
            Assert.All(new[] { limit, stop, stopLimit }, order => Assert.Equal(OrderState.Working, order.OrderState));

            // 96 has not reached the 95 limit. At 94 the limit fills at 94, the feed price, not at
            // the limit price.
            venue.Feed.SetPrice("XYZ", 96);
            Assert.Equal(OrderState.Working, limit.OrderState);
            venue.Feed.SetPrice("XYZ", 94);
            Assert.Equal((OrderState.Filled, 94d), (limit.OrderState, limit.FillPrice));

            // 106 passes the 105 stop, so the stop fills at 106.
            venue.Feed.SetPrice("XYZ", 106);
            Assert.Equal((OrderState.Filled, 106d), (stop.OrderState, stop.FillPrice));

            // The stop-limit sell triggers at 90 but rests as a limit at 91 until the price is back up.
            venue.Feed.SetPrice("XYZ", 89);
            Assert.Equal(OrderState.Working, stopLimit.OrderState);
            // 91.5 is at or above the 91 sell limit, so the resting order fills there.
            venue.Feed.SetPrice("XYZ", 91.5);
            Assert.Equal((OrderState.Filled, 91.5), (stopLimit.OrderState, stopLimit.FillPrice));
            // Long 2 (94, 106: entry 100) less 1 sold at 91.5 realizes -8.5.
            Assert.Equal(-8.5, venue.Account.Realized);
        }

        [Fact]
        public async Task LocalPaperExchange_OcoFill_CancelsTheSibling_AndReversalOpensTheOtherSide()
        {
            var venue = Venue.Connect("Oco");
            venue.Feed.SetPrice("XYZ", 100);
            await venue.Submit(OrderAction.Buy, OrderType.Market, 1);
            // The target and the stop share the OCO group "G1" and protect the long 1.
            var target = await venue.Submit(OrderAction.Sell, OrderType.Limit, 1, limit: 110, oco: "G1");
            var stop = await venue.Submit(OrderAction.Sell, OrderType.StopMarket, 1, stop: 90, oco: "G1");

            // 111 fills the 110 target at 111. Its OCO sibling is then cancelled, and the position
            // is flat.
            venue.Feed.SetPrice("XYZ", 111);
            Assert.Equal(OrderState.Filled, target.OrderState);
            Assert.Equal(OrderState.Cancelled, stop.OrderState);
            Assert.Empty(venue.Account.GetPositionsSnapshot());

            // Long 1 at 111, then sell 3: 1 closes the long and 2 open a short at 111, the current
            // price.
            await venue.Submit(OrderAction.Buy, OrderType.Market, 1);
            await venue.Submit(OrderAction.Sell, OrderType.Market, 3);
            var position = Assert.Single(venue.Account.GetPositionsSnapshot());
            Assert.Equal((MarketPosition.Short, 2d, 111d), (position.MarketPosition, position.Quantity, position.AverageEntryPrice));
        }

        [Fact]
        public async Task LocalPaperExchange_ChangeCancelAndRejections()
        {
            var venue = Venue.Connect("Changes");
            venue.Feed.SetPrice("XYZ", 100);
            // A buy limit at 90 rests while the price is 100.
            var limit = await venue.Submit(OrderAction.Buy, OrderType.Limit, 1, limit: 90);

            // A change with nothing to change, and a cancel of an order already final, are done.
            Assert.True(await venue.Account.ChangeOrderAsync(limit.Guid, 1, 90, null));
            // Raising the limit to 101, above the 100 price, makes the order marketable. It fills
            // at once at 100 with the new quantity of 2.
            Assert.True(await venue.Account.ChangeOrderAsync(limit.Guid, 2, 101, null));
            Assert.Equal((OrderState.Filled, 2d, 100d), (limit.OrderState, limit.Quantity, limit.FillPrice));
            Assert.True(await venue.Account.CancelOrderAsync(limit.Guid));
            // An order already filled can no longer be changed, and an unknown guid is refused
            // too.
            Assert.False(await venue.Account.ChangeOrderAsync(limit.Guid, 3, 101, null));
            Assert.False(await venue.Account.ChangeOrderAsync("unknown", 1, 1, null));

            var resting = await venue.Submit(OrderAction.Sell, OrderType.Limit, 1, limit: 120);
            // A resting order can be cancelled. Once cancelled, a later price through its 120
            // limit does not fill it.
            Assert.True(await venue.Account.CancelOrderAsync(resting.Guid));
            Assert.Equal(OrderState.Cancelled, resting.OrderState);
            venue.Feed.SetPrice("XYZ", 125);
            Assert.Equal(OrderState.Cancelled, resting.OrderState);

            // The local paper exchange accepts no MIT orders. It rejects the order instead of
            // letting it rest.
            var unsupported = await venue.Submit(OrderAction.Buy, OrderType.MIT, 1, stop: 95);
            Assert.Equal(OrderState.Rejected, unsupported.OrderState);

            // A client order id the exchange accepted before is not traded again.
            var repeat = venue.Order(OrderAction.Buy, OrderType.Market, 5);
            // The 5-lot reuses the filled limit's Guid. The position stays at 2, so the exchange
            // ignored it.
            repeat.Guid = limit.Guid;
            await venue.Account.SubmitPreparedOrderAsync(repeat, venue.Instrument("XYZ"));
            Assert.Equal(2, Assert.Single(venue.Account.GetPositionsSnapshot()).Quantity);
        }

        // ---- origin registry ------------------------------------------------------------------

        [Fact]
        public async Task OriginRegistry_AccountIsEitherCopierFollowerOrMarketplacePublisher()
        {
            // Duplicates and a null in the follower list are accepted under one lease id.
            var follower = Venue.Connect("RegFollower").Account;
            var lease = Guid.NewGuid();
            TradeOriginAccountRegistry.AcquireCopierFollowers(lease, new[] { follower, follower, null });
            Assert.True(TradeOriginAccountRegistry.IsCopierFollower(follower));
            Assert.Contains("trade-copier follower", Assert.Throws<InvalidOperationException>(
                () => TradeOriginAccountRegistry.AcquireManualPublisher(follower)).Message);

            var publisher = Venue.Connect("RegPublisher").Account;
            // AcquireManualPublisher returns the lease id needed to release the binding. A second
            // publisher request for the same account throws.
            var publisherLease = TradeOriginAccountRegistry.AcquireManualPublisher(publisher);
            Assert.Throws<InvalidOperationException>(() => TradeOriginAccountRegistry.AcquireManualPublisher(publisher));
            // This request throws because the publisher is in it, even though the follower is
            // already leased.
            Assert.Throws<InvalidOperationException>(
                () => TradeOriginAccountRegistry.AcquireCopierFollowers(Guid.NewGuid(), new[] { follower, publisher }));
            // A refused request leaves no partial lease behind.
            TradeOriginAccountRegistry.ReleaseCopierFollowers(lease);
            // Releasing the original lease frees the follower; the refused request left nothing
            // that keeps it held.
            Assert.False(TradeOriginAccountRegistry.IsCopierFollower(follower));

            // A stale publisher lease id does not end the binding; the right one does.
            TradeOriginAccountRegistry.ReleaseManualPublisher(publisher, Guid.NewGuid());
            Assert.Throws<InvalidOperationException>(() => TradeOriginAccountRegistry.AcquireManualPublisher(publisher));
            TradeOriginAccountRegistry.ReleaseManualPublisher(publisher, publisherLease);
            // Once released, the former publisher can be leased as a follower and released again.
            TradeOriginAccountRegistry.AcquireCopierFollowers(lease, new[] { publisher });
            TradeOriginAccountRegistry.ReleaseCopierFollowers(lease);

            // Publishing starts flat: an account with a position or working order is refused.
            var venue = Venue.Connect("RegExposed");
            // A fresh venue, so the flatness checks see only the orders below.
            venue.Feed.SetPrice("XYZ", 100);
            await venue.Submit(OrderAction.Buy, OrderType.Market, 1);
            Assert.Contains("flat account", Assert.Throws<InvalidOperationException>(
                () => TradeOriginAccountRegistry.EnsurePublisherStartsFlat(venue.Account)).Message);
            // The sell makes the account flat again, but a working limit still counts as exposure
            // and blocks publishing.
            await venue.Submit(OrderAction.Sell, OrderType.Market, 1);
            await venue.Submit(OrderAction.Buy, OrderType.Limit, 1, limit: 50);
            Assert.Throws<InvalidOperationException>(() => TradeOriginAccountRegistry.AcquireManualPublisher(venue.Account));
        }

        // ---- configurations -------------------------------------------------------------------

        [Fact]
        public void Configurations_AreStoredAndLoadedFromTheCopierFolder()
        {
            // All manager work happens under the redirected HOME. Nothing touches the user's real
            // copier folder.
            WithHome(() =>
            {
                var manager = NewConfigurationManager();
                var config = new TradeCopierConfiguration
                {
                    Name = "Lead to two",
                    MasterAccountName = "Lead",
                    FollowerAccountNames = new List<string> { "A", "B" },
                    Mode = CopyMode.Position,
                    InstrumentSymbolMappings = { new InstrumentSymbolMapping { MasterSymbol = "ES", FollowerSymbol = "MES" } }
                };
                manager.SaveConfiguration(config);

                // A second manager reads the file written by the first, so the checks below show
                // what was persisted, not what was cached.
                var reloaded = NewConfigurationManager();
                var loaded = reloaded.LoadConfiguration(config.Id);
                Assert.NotNull(loaded);
                // Lookup by name ignores case and returns the same instance as lookup by id.
                Assert.Same(loaded, reloaded.LoadConfiguration("lead TO two"));
                Assert.Equal(new[] { "A", "B" }, loaded.FollowerAccountNames);
                Assert.Equal(CopyMode.Position, loaded.Mode);
                // A mapping without a TargetConnectionName applies to any follower, here mapping
                // ES to MES for follower A.
                Assert.Equal("MES", loaded.ResolveFollowerSymbol("A", "ES"));
                // The folder is the redirected XDG config folder, followed by
                // GalteVan/TradeCopier.
                Assert.Equal(Path.Combine(_folder, "home", ".config", "GalteVan", "TradeCopier"), reloaded.GetConfigurationDirectory());

                reloaded.DeleteConfiguration(config.Id);
                // The delete is saved to the file: a fresh manager finds nothing.
                Assert.Empty(NewConfigurationManager().GetAllConfigurations());
            });
        }

        [Fact]
        public void Configurations_ExportImportBackupAndRestore()
        {
            WithHome(() =>
            {
                var manager = NewConfigurationManager();
                var config = new TradeCopierConfiguration { Name = "Exported", MasterAccountName = "Lead", IsEnabled = true };
                config.FollowerAccountNames.Add("A");
                manager.SaveConfiguration(config);

                var exportPath = Path.Combine(_folder, "export.json");
                manager.ExportConfiguration(config, exportPath);
                // The imported copy gets a new Id and comes in disabled, even though the exported
                // configuration was enabled. It is stored next to the original, so there are 2.
                var imported = manager.ImportConfiguration(exportPath);
                Assert.NotEqual(config.Id, imported.Id);
                Assert.False(imported.IsEnabled);
                Assert.Equal(2, manager.GetAllConfigurations().Count);
                Assert.Throws<FileNotFoundException>(() => manager.ImportConfiguration(Path.Combine(_folder, "missing.json")));

                // CreateBackup returns the path of a backup holding both configurations, and
                // GetBackupFiles lists it.
                var backup = manager.CreateBackup();
                Assert.Contains(backup, manager.GetBackupFiles());
                manager.DeleteConfiguration(imported.Id);
                manager.DeleteConfiguration(config.Id);
                Assert.Empty(manager.GetAllConfigurations());

                // Restoring first backs up the current file under a name to the second, which would
                // overwrite a backup made in the same second; the test restores a copy of it.
                var saved = Path.Combine(_folder, "saved-backup.json");
                File.Copy(backup, saved);
                // Restoring from the copy brings back both configurations, in this manager and in
                // the file a fresh manager reads.
                manager.RestoreFromBackup(saved);
                Assert.Equal(2, manager.GetAllConfigurations().Count);
                Assert.Equal(2, NewConfigurationManager().GetAllConfigurations().Count);
            });
        }

        [Fact]
        public void Configurations_OfAFileLockedAtLoad_AreKeptInABackupWhenTheNextSaveOverwritesIt()
        {
            WithHome(() =>
            {
                var stored = new TradeCopierConfiguration { Name = "Stored", MasterAccountName = "Lead" };
                var first = NewConfigurationManager();
                first.SaveConfiguration(stored);

                TradeCopierConfigurationManager manager;
                // FileShare.None keeps the new manager from reading the file while it loads, so it
                // starts with no configurations.
                using (new FileStream(Path.Combine(first.GetConfigurationDirectory(), "configurations.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    manager = NewConfigurationManager();
                Assert.Empty(manager.GetAllConfigurations());
                // The lock is gone by now. This save overwrites the file the manager never read.
                manager.SaveConfiguration(new TradeCopierConfiguration { Name = "New", MasterAccountName = "Lead" });

                // The single backup holds the configuration that could not be loaded. Its content
                // was kept before the overwrite.
                Assert.Contains(stored.Id.ToString(), File.ReadAllText(Assert.Single(manager.GetBackupFiles())));
            });
        }

        [Fact]
        public void Configurations_CopyOnlyTheWhitelist_AndKeepAConnectionMappingOnItsConnection()
        {
            // Needs no manager or HOME; the whitelist and mapping rules are methods of the
            // configuration itself.
            var config = new TradeCopierConfiguration
            {
                CopyAllInstruments = false,
                InstrumentWhitelist = { "ES" },
                InstrumentSymbolMappings = { new InstrumentSymbolMapping { MasterSymbol = "ES", TargetConnectionName = "Micro", FollowerSymbol = "MES" } }
            };

            // With CopyAllInstruments off, the root "ES" allows the contract "ES 03-26", while "NQ
            // 03-26" is not allowed.
            Assert.Equal((true, false), (config.IsInstrumentAllowed("ES 03-26"), config.IsInstrumentAllowed("NQ 03-26")));
            // A mapping with TargetConnectionName applies only on that connection. On "Other" no
            // follower symbol is resolved.
            Assert.Equal("MES", config.ResolveFollowerSymbol("Micro", "A", "ES"));
            Assert.Null(config.ResolveFollowerSymbol("Other", "A", "ES"));
        }

        [Theory]
        [InlineData("name", "Configuration name is required")]
        [InlineData("master", "Master account is required")]
        [InlineData("followers", "At least one follower account is required")]
        [InlineData("masterFollows", "Master account cannot be a follower account")]
        [InlineData("multiplier", "Quantity multiplier must be greater than 0")]
        [InlineData("quantities", "Max quantity must be greater than or equal to min quantity")]
        [InlineData("retries", "Max retries cannot be negative")]
        [InlineData("timeout", "Order timeout must be greater than zero")]
        [InlineData("valid", "")]
        public void Configurations_AreValidated(string fault, string expected)
        {
            WithHome(() =>
            {
                // The baseline passes validation. Each case breaks exactly one rule, so the
                // message shows which check fails.
                var config = new TradeCopierConfiguration { Name = "Valid", MasterAccountName = "Lead" };
                config.FollowerAccountNames.Add("A");
                switch (fault)
                {
                    case "name": config.Name = " "; break;
                    case "master": config.MasterAccountName = null; break;
                    case "followers": config.FollowerAccountNames.Clear(); break;
                    case "masterFollows": config.FollowerAccountNames.Add("Lead"); break;
                    case "multiplier": config.QuantityMultiplier = 0; break;
                    // Max 1 below min 2 is the quantity fault.
                    case "quantities": config.MaxQuantityPerOrder = 1; config.MinQuantityPerOrder = 2; break;
                    case "retries": config.MaxRetries = -1; break;
                    case "timeout": config.OrderTimeout = TimeSpan.Zero; break;
                }

                // A valid configuration yields true with an empty message, not null.
                var (isValid, message) = NewConfigurationManager().ValidateConfiguration(config);
                Assert.Equal(fault == "valid", isValid);
                Assert.Equal(expected, message);
            });
        }

        // ---- reconciliation journal -----------------------------------------------------------

        [Fact]
        public async Task ReconciliationHolds_ArePersisted_AndReleasedOnlyByAConclusiveAnswerForTheSameOrder()
        {
            var path = Path.Combine(_folder, "journal", "holds.json");
            var copierId = Guid.NewGuid();
            var hold = new TradeCopierReconciliationHold
            {
                CopierId = copierId,
                FollowerAccountName = "A",
                ClientOrderId = "client-1",
                OperationKind = "CANCEL",
                CommandId = "cmd-1",
                Reason = "unknown"
            };
            // Two upserts of the same hold through separate journal instances over one file keep
            // one entry.
            new TradeCopierReconciliationJournal(path).Upsert(hold);
            new TradeCopierReconciliationJournal(path).Upsert(hold);
            var journal = new TradeCopierReconciliationJournal(path);
            Assert.Single(journal.Load(copierId));
            // Load returns only holds of the given copier id.
            Assert.Empty(journal.Load(Guid.NewGuid()));

            var provider = new FakeClient();
            var coordinator = new TradeCopierReconciliationCoordinator(journal);
            // None of these answers releases the hold. The first is conclusive but for another
            // command id, the second for another client order id, and the third still reports the
            // order as Active.
            foreach (var answer in new[]
                     {
                         Conclusive("client-1", "cmd-2"),
                         Conclusive("client-2", "cmd-1"),
                         new ClientOrderReconciliationResult { Status = ClientOrderReconciliationStatus.Active, ClientOrderId = "client-1", ProviderOrderId = "9", CommandId = "cmd-1" }
                     })
            {
                provider.Reconcile = _ => answer;
                Assert.False((await coordinator.TryResolveAsync(hold, provider)).Released);
                // A new journal over the file still finds the hold after each answer, so nothing
                // was removed on disk.
                Assert.Single(new TradeCopierReconciliationJournal(path).Load(copierId));
            }

            provider.Reconcile = request =>
            {
                // The request carries the hold's client order id, command id and operation kind.
                Assert.Equal(("client-1", "cmd-1", "CANCEL"), (request.ClientOrderId, request.CommandId, request.OperationKind));
                return Conclusive("client-1", "cmd-1");
            };
            // A conclusive answer for the same order and command releases the hold. The result is
            // passed back, and the entry leaves the file.
            var attempt = await coordinator.TryResolveAsync(hold, provider);
            Assert.True(attempt.Released);
            Assert.Equal(ClientOrderReconciliationStatus.Cancelled, attempt.Result.Status);
            Assert.Empty(new TradeCopierReconciliationJournal(path).Load(copierId));
        }

        // ---- copier engine (compiled once TradeCopierEngine joins the build) -------------------

        [Theory]
        [InlineData(CopyMode.FastMarket)]
        [InlineData(CopyMode.Execution)]
        [InlineData(CopyMode.Position)]
        public async Task Copier_CopiesTheMastersTrades_ToEveryFollower(CopyMode mode)
        {
            var (master, a, b) = ThreeVenues("Mode");
            // Every mode ends with each follower matching the master's 2 and then flat again.
            StartCopier(master, new[] { a, b }, config => config.Mode = mode);

            await master.Submit(OrderAction.Buy, OrderType.Market, 2);
            await WaitFor(() => a.SignedPosition() == 2 && b.SignedPosition() == 2);
            await master.Submit(OrderAction.Sell, OrderType.Market, 2);
            await WaitFor(() => a.SignedPosition() == 0 && b.SignedPosition() == 0);
        }

        [Fact]
        public async Task OrderMode_CopiesWorkingOrdersScaled_WhichFillOnTheFollowersPrices()
        {
            var (master, a, _) = ThreeVenues("OrderMode");
            // Order mode with a multiplier of 2 copies a 1.5 limit as a working 3 at the same
            // limit price.
            StartCopier(master, new[] { a }, config =>
            {
                config.Mode = CopyMode.Order;
                config.UseQuantityMultiplier = true;
                config.QuantityMultiplier = 2;
            });

            await master.Submit(OrderAction.Buy, OrderType.Limit, 1.5, limit: 95);
            await WaitFor(() => a.Account.GetOrdersSnapshot().Any(order =>
                order.OrderState == OrderState.Working && order.LimitPrice == 95 && order.Quantity == 3));
            // Only the follower's feed moves. Its copy fills at its own price while the master's
            // order rests at 100.
            a.Feed.SetPrice("XYZ", 94);
            await WaitFor(() => a.SignedPosition() == 3);
        }

        [Fact]
        public async Task Filters_InstrumentListsAndOrderTypes_DecideWhatIsCopied()
        {
            // BAD and ABC are priced on every venue as well as XYZ.
            var (master, a, _) = ThreeVenues("Filters", "BAD", "ABC");
            var engine = StartCopier(master, new[] { a }, config =>
            {
                config.Mode = CopyMode.Order;
                // BAD is in both lists and is not copied, so the blacklist wins. ABC is outside
                // the whitelist, and stop orders are turned off.
                config.InstrumentWhitelist = new List<string> { "XYZ", "BAD" };
                config.InstrumentBlacklist = new List<string> { "BAD" };
                config.CopyStopOrders = false;
            });

            await master.Submit(OrderAction.Buy, OrderType.Market, 1, symbol: "BAD");
            await master.Submit(OrderAction.Buy, OrderType.Market, 1, symbol: "ABC");
            await master.Submit(OrderAction.Buy, OrderType.StopMarket, 1, stop: 120);
            await master.Submit(OrderAction.Buy, OrderType.Market, 1);

            await WaitFor(() => a.SignedPosition() == 1);
            Assert.Equal(0, a.SignedPosition("BAD"));
            Assert.Equal(0, a.SignedPosition("ABC"));
            Assert.DoesNotContain(a.Account.GetOrdersSnapshot(), order => order.OrderType == OrderType.StopMarket);
            // The three refused orders (BAD, ABC and the stop) are each counted as a skipped copy.
            Assert.Equal(3, engine.Statistics.SkippedCopies);
        }

        /// <summary>
        /// Cases: a 5 buy capped at max 3 gives 3; a 1 buy raised to min 2 gives 2; a reversed 2
        /// buy gives short 2, that is −2.
        /// </summary>
        [Theory]
        [InlineData(false, 0, 3, 5, 3)]
        [InlineData(false, 2, 1000, 1, 2)]
        [InlineData(true, 1, 1000, 2, -2)]
        public async Task QuantityLimits_AndReverse_ShapeTheFollowerTrade(bool reverse, int min, int max, double quantity, double expected)
        {
            var (master, a, _) = ThreeVenues("Sizes");
            StartCopier(master, new[] { a }, config =>
            {
                config.ReverseOrders = reverse;
                config.MinQuantityPerOrder = min;
                config.MaxQuantityPerOrder = max;
            });

            await master.Submit(OrderAction.Buy, OrderType.Market, quantity);
            await WaitFor(() => a.SignedPosition() == expected);
        }

        [Fact]
        public async Task SymbolMapping_TradesTheMappedInstrument_AndBlocksOneThatIsNotLoaded()
        {
            var (master, a, b) = ThreeVenues("Mapping", "MAPD");
            // The follower symbol is looked up under the key "connectionId:symbol". MAPD is
            // registered for a, while b's GONE is not.
            Session.Instance.Instruments[$"{a.Connection.Id}:MAPD"] = a.Instrument("MAPD");
            var engine = StartCopier(master, new[] { a, b }, config => config.InstrumentSymbolMappings = new List<InstrumentSymbolMapping>
            {
                new() { MasterSymbol = "XYZ", TargetConnectionName = a.Name, FollowerSymbol = "MAPD" },
                new() { MasterSymbol = "XYZ", TargetConnectionName = b.Name, FollowerSymbol = "GONE" }
            });

            await master.Submit(OrderAction.Buy, OrderType.Market, 1);
            await WaitFor(() => a.SignedPosition("MAPD") == 1);
            // The mapping for b names an instrument that is not loaded, so its copy fails with a
            // "not available" error.
            await WaitFor(() => engine.Statistics.GetRecentErrors().Any(error => error.ErrorMessage.Contains("not available")));
            // a trades only the mapped MAPD, not the master's XYZ.
            Assert.Equal(0, a.SignedPosition());
            // b gets no position at all instead of falling back to the unmapped symbol.
            Assert.Empty(b.Account.GetPositionsSnapshot());
        }

        [Theory]
        [InlineData(5)]
        [InlineData(-5)]
        public async Task DailyLossLimit_StopsCopyingToTheLosingFollower(double limit)
        {
            var (master, a, b) = ThreeVenues("Loss");
            // Before the copier starts, a buys at 100 and sells at 90 on its own feed, for a
            // realized −10.
            await a.Submit(OrderAction.Buy, OrderType.Market, 1);
            a.Feed.SetPrice("XYZ", 90);
            await a.Submit(OrderAction.Sell, OrderType.Market, 1);
            Assert.Equal(-10, a.Account.Realized);
            var engine = StartCopier(master, new[] { a, b }, config =>
            {
                config.LimitDailyLoss = true;
                // Both 5 and −5 stop a, whose loss of 10 is more than 5 either way. b has lost
                // nothing and keeps copying.
                config.MaxDailyLossAmount = limit;
            });

            await master.Submit(OrderAction.Buy, OrderType.Market, 1);
            await WaitFor(() => b.SignedPosition() == 1);
            Assert.Equal(0, a.SignedPosition());
            Assert.Contains(engine.Statistics.GetRecentErrors(), error => error.ErrorMessage.Contains("Daily loss limit exceeded"));
        }

        [Fact]
        public async Task ProtectiveOcoOrders_AreCopiedCloseOnly_AndTheirChangesAndCancelsMirrored()
        {
            var (master, a, _) = ThreeVenues("Mirror");
            var failures = new List<string>();
            var engine = StartCopier(master, new[] { a }, config => config.Mode = CopyMode.Order);
            // Failures are recorded by source order id. The check at the end shows none occurred
            // for this stop.
            engine.WorkingOrderMutationFailed += (_, e) => failures.Add(e.SourceOrderId);
            await master.Submit(OrderAction.Buy, OrderType.Market, 2);
            await WaitFor(() => a.SignedPosition() == 2);

            // The master's stop is 5, but the follower holds only 2, so the copy is capped at 2,
            // keeping the side and stop price.
            var stop = await master.Submit(OrderAction.Sell, OrderType.StopMarket, 5, stop: 90, oco: "G1");
            Order FollowerStop() => a.Account.GetOrdersSnapshot().SingleOrDefault(order => order.OrderType == OrderType.StopMarket);
            await WaitFor(() => FollowerStop()?.OrderState == OrderState.Working);
            Assert.Equal((2d, 90d, OrderAction.Sell), (FollowerStop().Quantity, FollowerStop().StopPrice, FollowerStop().OrderAction));
            // The follower's copy gets its own OCO group, marked with the "TC-" prefix, not the
            // master's "G1".
            Assert.StartsWith("TC-", FollowerStop().Oco);

            // Changing the master's stop price to 95 is mirrored on the follower's copy, and so is
            // the cancel.
            Assert.True(await master.Account.ChangeOrderAsync(stop.Guid, null, null, 95));
            await WaitFor(() => FollowerStop().StopPrice == 95);
            Assert.True(await master.Account.CancelOrderAsync(stop.Guid));
            await WaitFor(() => FollowerStop().OrderState == OrderState.Cancelled);
            Assert.DoesNotContain(stop.Guid, failures);
            // Neither the mirrored change nor the cancel traded, so the follower still holds 2.
            Assert.Equal(2, a.SignedPosition());
        }

        [Fact]
        public async Task SyncFollowerPositions_BringsTheFollowerToTheMaster_FromEitherSide()
        {
            var (master, a, _) = ThreeVenues("Sync", "ABC");
            // Master long 3 XYZ; follower short 2 XYZ and long 1 ABC, which the master does not
            // hold.
            await master.Submit(OrderAction.Buy, OrderType.Market, 3);
            await a.Submit(OrderAction.SellShort, OrderType.Market, 2);
            await a.Submit(OrderAction.Buy, OrderType.Market, 1, symbol: "ABC");
            // Initialized but not started, so only the explicit sync moves the follower.
            var engine = StartCopier(master, new[] { a }, start: false);

            // Sync turns the follower's −2 into the master's +3 and flattens ABC, which the master
            // does not hold.
            await engine.SyncFollowerPositionsAsync(a.Account.TradingDisplayName);
            Assert.Equal(3, a.SignedPosition());
            Assert.Equal(0, a.SignedPosition("ABC"));
        }

        [Fact]
        public async Task FollowerGuard_RepairsPositionDrift()
        {
            var (master, a, _) = ThreeVenues("Repair");
            // The guard watches the followers, and auto-repair lets it trade them back to the
            // master's position.
            var engine = StartCopier(master, new[] { a }, config =>
            {
                config.EnableFollowerGuard = true;
                config.AutoRepairFollowerPositions = true;
            });
            await master.Submit(OrderAction.Buy, OrderType.Market, 2);
            await WaitFor(() => a.SignedPosition() == 2);

            // A manual sell drifts the follower to 1. The longer 15 s wait gives the guard time to
            // buy it back to 2.
            await a.Submit(OrderAction.Sell, OrderType.Market, 1);
            Assert.Equal(1, a.SignedPosition());
            await WaitFor(() => a.SignedPosition() == 2, 15000);
        }

        [Fact]
        public async Task Flatten_AllowListedOwnedAndAll()
        {
            // Follower long 2 XYZ and short 1 ABC; the engine is not started.
            var (master, a, _) = ThreeVenues("Flatten", "ABC");
            await a.Submit(OrderAction.Buy, OrderType.Market, 2);
            await a.Submit(OrderAction.SellShort, OrderType.Market, 1, symbol: "ABC");
            var engine = StartCopier(master, new[] { a }, start: false);
            var name = a.Account.TradingDisplayName;

            // With a symbol list, only those symbols are flattened: ABC goes to 0 and XYZ stays at
            // 2.
            await engine.FlattenFollowerPositionsAsync(name, new[] { "ABC" });
            Assert.Equal((2d, 0d), (a.SignedPosition(), a.SignedPosition("ABC")));

            // The expected quantity of 1 does not match the 2 held, so nothing is flattened and
            // the call returns false. With the matching 2 it flattens and returns true.
            Assert.False(await engine.FlattenOwnedFollowerPositionsAsync(name, null, "owner-1",
                new Dictionary<string, decimal> { ["XYZ"] = 1m }));
            Assert.Equal(2, a.SignedPosition());
            Assert.True(await engine.FlattenOwnedFollowerPositionsAsync(name, null, "owner-1",
                new Dictionary<string, decimal> { ["XYZ"] = 2m }));
            Assert.Equal(0, a.SignedPosition());
            // A blank owner is refused with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() =>
                engine.FlattenOwnedFollowerPositionsAsync(name, null, " ", new Dictionary<string, decimal>()));

            await a.Submit(OrderAction.Buy, OrderType.Market, 1);
            await a.Submit(OrderAction.Buy, OrderType.Market, 1, symbol: "ABC");
            // Without a symbol list every position on the follower is flattened.
            await engine.FlattenFollowerPositionsAsync(name);
            Assert.Empty(a.Account.GetPositionsSnapshot());
        }

        [Fact]
        public async Task PausedFollower_GetsNoCopies_UntilResumed()
        {
            var (master, a, b) = ThreeVenues("Pause");
            var engine = StartCopier(master, new[] { a, b });
            // a is paused before the master trades, so only b copies the first buy.
            engine.SetFollowerPaused(a.Account.TradingDisplayName, true);

            await master.Submit(OrderAction.Buy, OrderType.Market, 1);
            await WaitFor(() => b.SignedPosition() == 1);
            Assert.Equal(0, a.SignedPosition());

            // After resuming, only the next trade reaches a. It ends at 1 while b is at 2, so the
            // buy made during the pause is not replayed.
            engine.SetFollowerPaused(a.Account.TradingDisplayName, false);
            await master.Submit(OrderAction.Buy, OrderType.Market, 1);
            await WaitFor(() => b.SignedPosition() == 2 && a.SignedPosition() == 1);
        }

        [Fact]
        public async Task UnknownOutcome_HoldsTheFollower_PersistsTheHold_AndReconciliationReleasesIt()
        {
            var (master, _, _) = ThreeVenues("Hold");
            // With broker true the connection offers a broker account rather than local paper.
            // Every submit throws a routing failure whose outcome is unknown, counted in submits.
            var held = Venue.Connect("Held", broker: true);
            var submits = 0;
            held.Feed.OnSubmit = _ =>
            {
                Interlocked.Increment(ref submits);
                throw new OrderRoutingException("gateway timeout", OrderRoutingFailureDisposition.OutcomeUnknown);
            };
            var engine = StartCopier(master, new[] { held });
            var name = held.Account.TradingDisplayName;

            await master.Submit(OrderAction.Buy, OrderType.Market, 1);
            // The unknown outcome leaves one reconciliation hold on the held follower.
            await WaitFor(() => engine.GetPendingReconciliationHoldsForTests().Count == 1);
            // Unpausing does not clear it. The follower stays paused and still needs
            // reconciliation.
            engine.SetFollowerPaused(name, false);
            await WaitFor(() => engine.GetFollowerStates().Any(state => state.AccountName == name && state.RequiresReconciliation && state.IsPaused));
            await master.Submit(OrderAction.Buy, OrderType.Market, 1);
            // The next master buy is skipped for the held follower, and submits stays at 1: no
            // second order was sent.
            await WaitFor(() => engine.Statistics.SkippedCopies == 1);
            Assert.Equal(1, submits);

            // A new copier with the same configuration restores the hold from the journal.
            var config = engine.GetType().GetField("_config", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine);
            // The private configuration is read by reflection so the restarted engine uses the
            // same Id, and it is given the same journal file.
            engine.Dispose();
            var restarted = new TradeCopierEngine((TradeCopierConfiguration)config, new TradeCopierReconciliationJournal(JournalPath));
            _engines.Add(restarted);
            // Initialize reads the journal and restores the SUBMIT hold for the held follower.
            Assert.True(restarted.Initialize());
            var hold = Assert.Single(restarted.GetPendingReconciliationHoldsForTests());
            Assert.Equal(("SUBMIT", name), (hold.OperationKind, hold.FollowerAccountName));

            // From now on the provider answers that the order was filled on the exchange.
            held.Feed.Reconcile = request => new ClientOrderReconciliationResult
            {
                Status = ClientOrderReconciliationStatus.Filled,
                ClientOrderId = request.ClientOrderId,
                ProviderOrderId = "exchange-1"
            };
            // This call returns false. The hold still goes away afterwards, and the journal keeps
            // no entry for the configuration.
            Assert.False(restarted.ClearFollowerReconciliationHold(name));
            await WaitFor(() => restarted.GetPendingReconciliationHoldsForTests().Count == 0);
            Assert.Empty(new TradeCopierReconciliationJournal(JournalPath).Load(((TradeCopierConfiguration)config).Id));
        }

        [Fact]
        public async Task FollowerStatusSnapshots_ShowPositionsPnlAndPause()
        {
            var (master, a, b) = ThreeVenues("Status");
            var engine = StartCopier(master, new[] { a, b });
            await master.Submit(OrderAction.Buy, OrderType.Market, 2);
            await WaitFor(() => a.SignedPosition() == 2 && b.SignedPosition() == 2);
            // Only a's feed moves: long 2 from 100 at 105 gives a 10 unrealized, while b stays at
            // 100 and is paused.
            a.Feed.SetPrice("XYZ", 105);
            engine.SetFollowerPaused(b.Account.TradingDisplayName, true);

            TradeCopierFollowerState State(Venue venue) =>
                engine.GetFollowerStates().SingleOrDefault(state => state.AccountName == venue.Account.TradingDisplayName);
            // Waits until the engine's snapshots show a's PnL, b's pause and the master's long
            // count.
            await WaitFor(() => State(a)?.UnrealizedPnL == 10 && State(b)?.IsPaused == true
                                && engine.MasterState?.LongPositionCount == 2);
            var followerA = State(a);
            Assert.True(followerA.IsConnected && followerA.IsActive && !followerA.IsPaused);
            // The counts follow quantity: one long position of 2 gives LongPositionCount 2 and
            // NetPositionCount 2.
            Assert.Equal((2, 0, 2), (followerA.LongPositionCount, followerA.ShortPositionCount, followerA.NetPositionCount));
            Assert.Equal(("XYZ", "2", "100"), (followerA.PositionInstrumentDisplay, followerA.PositionQuantityDisplay, followerA.FillPriceDisplay));
            Assert.Equal(10, followerA.TotalPnL);
            // A paused follower shows "Paused" as its LastError.
            Assert.Equal("Paused", State(b).LastError);
        }

        [Fact]
        public async Task ExternalSource_EnqueuesChangesAndCancelsFollowerOrders_AndValidatesIsolation()
        {
            // The master venue is not used. Account a is both source and sole follower of the
            // external copier.
            var (_, a, b) = ThreeVenues("External");
            var name = a.Account.TradingDisplayName;
            var engine = NewCopier(a, new[] { a });
            Assert.True(engine.InitializeExternalSource());
            // An external source with a second follower fails to initialize.
            Assert.False(NewCopier(a, new[] { a, b }).InitializeExternalSource());
            // Orders are refused until the engine is started.
            Assert.False(engine.EnqueueExternalOrder(ExternalOrder("src-1", 2, 95)));
            engine.Start();
            // Nothing is working yet, so no instrument conflicts and the check returns null.
            Assert.Null(engine.ValidateExternalFollowerIsolation(name, new[] { "XYZ" }));

            // An order of quantity 0 is refused.
            Assert.False(engine.EnqueueExternalOrder(ExternalOrder("src-0", 0, 95)));
            Assert.True(engine.EnqueueExternalOrder(ExternalOrder("src-1", 2, 95)));
            Order Copied() => a.Account.GetOrdersSnapshot().SingleOrDefault(order => order.OrderType == OrderType.Limit);
            await WaitFor(() => Copied()?.OrderState == OrderState.Working);
            Assert.Equal((2d, 95d), (Copied().Quantity, Copied().LimitPrice));
            // Enqueuing src-1 again returns true, but the account still ends with one order, as
            // the Single check at the end shows.
            Assert.True(engine.EnqueueExternalOrder(ExternalOrder("src-1", 2, 95)));
            // A working XYZ order conflicts with XYZ but not with ABC.
            Assert.Contains("working XYZ order", engine.ValidateExternalFollowerIsolation(name, new[] { "XYZ" }));
            Assert.Null(engine.ValidateExternalFollowerIsolation(name, new[] { "ABC" }));

            // Changes and cancels are found by source order id; an unknown id is refused.
            Assert.False(engine.ChangeExternalOrder(ExternalOrder("unknown", 2, 96)));
            Assert.True(engine.ChangeExternalOrder(ExternalOrder("src-1", 2, 96)));
            await WaitFor(() => Copied().LimitPrice == 96);
            Assert.True(engine.CancelExternalOrder("src-1"));
            await WaitFor(() => Copied().OrderState == OrderState.Cancelled);
            Assert.Single(a.Account.GetOrdersSnapshot());

            // Builds a buy limit on XYZ from source "Marketplace" with the given source id,
            // quantity and limit, on a's instrument.
            CopyOrder ExternalOrder(string id, double quantity, double price) =>
                new("Marketplace", id, "XYZ", "XYZ", OrderAction.Buy, OrderType.Limit, quantity)
                {
                    Instrument = a.Instrument("XYZ"),
                    LimitPrice = price
                };
        }

        [Fact]
        public void CopierFollower_CannotPublish_UntilTheCopierReleasesIt()
        {
            var (master, a, _) = ThreeVenues("Origin");
            // A running copier leases a as a follower, so a cannot become a manual publisher.
            var engine = StartCopier(master, new[] { a });
            Assert.Throws<InvalidOperationException>(() => TradeOriginAccountRegistry.AcquireManualPublisher(a.Account));

            // Disposing the engine releases the lease, so the publisher request succeeds.
            engine.Dispose();
            var lease = TradeOriginAccountRegistry.AcquireManualPublisher(a.Account);
            // The account is now a publisher, so a new copier with it as follower fails to
            // initialize.
            Assert.False(NewCopier(master, new[] { a }).Initialize());
            TradeOriginAccountRegistry.ReleaseManualPublisher(a.Account, lease);
        }

        /// <summary>
        /// Every engine of a test uses this one file, so a rebuilt engine finds the holds of the
        /// one before.
        /// </summary>
        private string JournalPath => Path.Combine(_folder, "holds.json");

        /// <summary>
        /// A master and two followers, each on its own connection, every symbol priced at 100.
        /// </summary>
        private static (Venue Master, Venue A, Venue B) ThreeVenues(string name, params string[] symbols)
        {
            // Venue names get Lead, A or B, and Connect appends the connection id.
            var venues = new[] { Venue.Connect(name + "Lead"), Venue.Connect(name + "A"), Venue.Connect(name + "B") };
            foreach (var venue in venues)
            {
                // XYZ is added to every call, so it is priced on all three venues with or without
                // extra symbols.
                foreach (var symbol in symbols.Append("XYZ"))
                    venue.Feed.SetPrice(symbol, 100);
            }

            return (venues[0], venues[1], venues[2]);
        }

        private TradeCopierEngine NewCopier(Venue master, IEnumerable<Venue> followers, Action<TradeCopierConfiguration> configure = null)
        {
            // Followers are named by their connection names. configure runs last, so a test can
            // override any of these defaults.
            var config = new TradeCopierConfiguration { Name = "Test", MasterAccountName = master.Name, MaxRetries = 0 };
            config.FollowerAccountNames.AddRange(followers.Select(follower => follower.Name));
            configure?.Invoke(config);
            // The engine is given the journal under this test's folder and registered for disposal
            // before it is returned.
            var engine = new TradeCopierEngine(config, new TradeCopierReconciliationJournal(JournalPath));
            _engines.Add(engine);
            return engine;
        }

        private TradeCopierEngine StartCopier(Venue master, IEnumerable<Venue> followers,
            Action<TradeCopierConfiguration> configure = null, bool start = true)
        {
            var engine = NewCopier(master, followers, configure);
            // Initialize must succeed before Start. With start false the engine is initialized but
            // idle, for tests that call sync or flatten themselves.
            Assert.True(engine.Initialize());
            if (start)
                engine.Start();
            return engine;
        }

        // ---- helpers --------------------------------------------------------------------------

        private static ClientOrderReconciliationResult Conclusive(string clientOrderId, string commandId) => new()
        {
            Status = ClientOrderReconciliationStatus.Cancelled,
            ClientOrderId = clientOrderId,
            CommandId = commandId,
            ProviderOrderId = "exchange-" + clientOrderId
        };

        /// <summary>
        /// Runs the action with HOME (and the XDG config folder, which .NET prefers) in this test's
        /// folder, so the copier configuration folder is made there.
        /// </summary>
        private void WithHome(Action action)
        {
            // Both variables are saved so the finally block can restore them even if the action
            // throws; a null saved value removes the variable again.
            var home = Environment.GetEnvironmentVariable("HOME");
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("HOME", Path.Combine(_folder, "home"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_folder, "home", ".config"));
            // .NET gives no application-data folder while the folder does not exist.
            Directory.CreateDirectory(Path.Combine(_folder, "home", ".config"));
            try
            {
                // Runs the test body while HOME and XDG_CONFIG_HOME point into this test's folder.
                action();
            }
            finally
            {
                // Restores HOME and XDG_CONFIG_HOME to the values saved at the start.
                Environment.SetEnvironmentVariable("HOME", home);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            }
        }

        /// <summary>
        /// A manager as Instance makes it, reading the folder under the current HOME.
        /// </summary>
        private static TradeCopierConfigurationManager NewConfigurationManager() =>
            (TradeCopierConfigurationManager)Activator.CreateInstance(typeof(TradeCopierConfigurationManager), nonPublic: true);

        internal static async Task WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            // Polls every 20 ms and fails through Assert once the deadline passes, by default 10
            // s. A condition already true returns at once without a delay.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "The expected state was not reached in time.");
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// A connection of the session, connected, with its client and the account it made.
        /// </summary>
        private sealed class Venue
        {
            public TestConnection Connection { get; private init; }
            public FakeClient Feed { get; private init; }
            public Account Account { get; private init; }

            /// <summary>
            /// The connection is added to the session before Connect. Single finds the account the
            /// session then made for it and throws if there is none or more than one.
            /// </summary>
            public static Venue Connect(string name, bool broker = false)
            {
                // The id is unique across the process, so names made from it never clash in the
                // shared session.
                var id = Interlocked.Increment(ref _nextConnectionId);
                var feed = new FakeClient();
                var connection = new TestConnection(broker)
                {
                    Id = id,
                    Name = name + id,
                    DataProvider = "Test",
                    Client = feed
                };
                // The connection must be in ConfiguredConnections before Connect for the session
                // to make its account.
                Session.Instance.ConfiguredConnections.Add(connection);
                connection.Connect();
                var account = Session.Instance.Accounts.Single(candidate => ReferenceEquals(candidate.Connection, connection));
                return new Venue { Connection = connection, Feed = feed, Account = account };
            }

            public string Name => Connection.Name;

            /// <summary>
            /// The instrument carries this venue's connection id, so orders route to this venue's
            /// account.
            /// </summary>
            public Instrument Instrument(string symbol) => new Instrument { Symbol = symbol, ConnectionId = Connection.Id };

            public Order Order(OrderAction action, OrderType type, double quantity, double limit = 0, double stop = 0, string oco = null) => new Order
            {
                OrderAction = action,
                OrderType = type,
                Quantity = quantity,
                LimitPrice = limit,
                StopPrice = stop,
                Oco = oco
            };

            /// <summary>
            /// Submits on this venue's account, on XYZ unless another symbol is given.
            /// </summary>
            public Task<Order> Submit(OrderAction action, OrderType type, double quantity, double limit = 0, double stop = 0,
                string oco = null, string symbol = "XYZ") =>
                Account.SubmitPreparedOrderAsync(Order(action, type, quantity, limit, stop, oco), Instrument(symbol));

            /// <summary>
            /// Longs count positive and shorts negative, summed over the symbol's positions. A
            /// short 2 gives −2 and no position gives 0.
            /// </summary>
            public double SignedPosition(string symbol = "XYZ") => Account.GetPositionsSnapshot()
                .Where(position => position.Instrument?.Symbol == symbol)
                .Sum(position => position.MarketPosition == MarketPosition.Short ? -position.Quantity : position.Quantity);
        }

        internal sealed class TestConnection : ConnectionBase
        {
            private readonly bool _broker;

            public TestConnection(bool broker)
            {
                // The broker flag decides which account kind the connection supports: local paper
                // when false, broker when true.
                _broker = broker;
            }

            public override bool IsLocalPaperSupported => !_broker;

            public override bool IsBrokerSupported => _broker;

            /// <summary>
            /// Connecting only flips the flag; nothing is contacted.
            /// </summary>
            public override void Connect() => IsConnected = true;

            public override void Disconnect() => IsConnected = false;

            public override IInstrumentManager CreateInstrumentManager() => null;
        }

        /// <summary>
        /// The connection's client: live data is a price per symbol the test sets, sent to every
        /// subscriber and to a new one at once; submits and reconciliation answer as the test says.
        /// </summary>
        internal sealed class FakeClient : IDataProviderClient, IClientOrderReconciliationProvider
        {
            /// <summary>
            /// _gate guards both _prices and _subscribers, which SetPrice and SubscribeToLive touch
            /// from different threads.
            /// </summary>
            private readonly object _gate = new object();
            private readonly Dictionary<string, double> _prices = new Dictionary<string, double>();
            private readonly List<(string Symbol, Action<string, IEnumerable<ICandle>> Callback)> _subscribers = new();

            public Func<IRequest, Task> OnSubmit { get; set; } = _ => Task.CompletedTask;
            public Func<ClientOrderReconciliationRequest, ClientOrderReconciliationResult> Reconcile { get; set; } =
                _ => ClientOrderReconciliationResult.Unresolved();

            public void SetPrice(string symbol, double price)
            {
                List<Action<string, IEnumerable<ICandle>>> callbacks;
                lock (_gate)
                {
                    // The price is stored and the matching callbacks are copied under the lock.
                    // They are called after it is released, so subscriber code never runs holding
                    // _gate.
                    _prices[symbol] = price;
                    callbacks = _subscribers.Where(item => item.Symbol == symbol).Select(item => item.Callback).ToList();
                }

                foreach (var callback in callbacks)
                    callback(symbol, new ICandle[] { new Candle { t = DateTime.UtcNow, C = price } });
            }

            public IRequest GetLiveDataRequest(DataSeriesParams dataSeriesParams) => new LiveRequest(dataSeriesParams.Instrument.Symbol);

            public void SubscribeToLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
            {
                var symbol = ((LiveRequest)request).Symbol;
                double price;
                bool known;
                lock (_gate)
                {
                    _subscribers.Add((symbol, callback));
                    // A new subscriber gets the last known price at once. A symbol never priced
                    // sends nothing until its first SetPrice.
                    known = _prices.TryGetValue(symbol, out price);
                }

                if (known)
                    callback(symbol, new ICandle[] { new Candle { t = DateTime.UtcNow, C = price } });
            }

            /// <summary>
            /// Submits go to OnSubmit, which by default completes at once. The held-follower test
            /// replaces it with one that throws.
            /// </summary>
            public Task SubmitOrder(IRequest request) => OnSubmit(request);

            /// <summary>
            /// Answers synchronously with Reconcile, which by default reports the order as
            /// unresolved.
            /// </summary>
            public Task<ClientOrderReconciliationResult> ReconcileClientOrderAsync(ClientOrderReconciliationRequest request,
                CancellationToken cancellationToken = default) => Task.FromResult(Reconcile(request));

            public string ServerName { get; set; }
            public TimeSpan TimestampOffset { get; set; }
            public string Message { get; set; }
            public bool IsTestMode { get; set; }
            public EventHandler<IResponse> OrderStatusChanged { get; set; }
            public EventHandler<IResponse> PositionChanged { get; set; }
            public EventHandler<IResponse> AccountChanged { get; set; }
            public Task<IResponse> TestConnection(IRequest request) => throw new NotSupportedException();
            public Task<bool> Connect(IRequest request = null) => Task.FromResult(true);
            public Task<bool> SubscribeToOrderRouting(IRequest request) => Task.FromResult(true);
            public Task<IResponse> GetInstruments(IRequest request = null) => throw new NotSupportedException();
            public Task<object> GetInstrument(IRequest request) => throw new NotSupportedException();
            public Task<IResponse> FindInstruments(IRequest request) => throw new NotSupportedException();
            public Task<IResponse> GetHistoricalData(IRequest request) => throw new NotSupportedException();
            public void UnSubscribeFromLive(IRequest request, Action<string, IEnumerable<ICandle>> callback) { }
            public Task InitAccount() => Task.CompletedTask;
            public Task CancelOrder(IRequest request) => Task.CompletedTask;
            public Task ChangeOrder(IRequest request) => Task.CompletedTask;
            public IRequest GetHistoricalDataRequest(DataSeriesParams dataSeriesParams, DateTime startDate, DateTime endDate) => throw new NotSupportedException();
            public Task Disconnect() => Task.CompletedTask;

            /// <summary>
            /// The live request only carries the symbol, which SubscribeToLive reads back.
            /// </summary>
            private sealed record LiveRequest(string Symbol) : IRequest;
        }
    }

    /// <summary>
    /// The copier as the program runs it: three Binance connections loaded by the started session
    /// from their rows, trading on their local paper accounts at the prices of a Binance stand-in
    /// host (a trade at the current price every 20 ms), or a Hyperliquid connection's broker account
    /// leading against the Hyperliquid stand-in; configurations stored through the configuration
    /// manager and started, flattened and stopped through the Trade copier menu's runner.
    /// </summary>
    [Collection("Session")]
    public class TradeCopierSessionTests : IAsyncLifetime
    {
        private const string Symbol = "BTCUSDT";
        /// <summary>
        /// Row ids, connections, configurations and extra servers are recorded so DisposeAsync can
        /// undo each of them.
        /// </summary>
        private readonly List<int> _rows = new List<int>();
        private readonly List<ConnectionBase> _connections = new List<ConnectionBase>();
        private readonly List<TradeCopierConfiguration> _configurations = new List<TradeCopierConfiguration>();
        private readonly TradeCopierRunner _runner = new TradeCopierRunner();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly List<IAsyncDisposable> _standIns = new List<IAsyncDisposable>();
        private BinanceStandInServer _host;
        private HyperliquidStandInServer _hyperliquid;
        private Task _ticker;
        /// <summary>
        /// The price the ticker trades at, read and written through Volatile. While it is 0 no
        /// trades are posted.
        /// </summary>
        private double _price;

        public async Task InitializeAsync()
        {
            _host = await BinanceStandInServer.StartAsync();
            _host.AddSymbol(Symbol, "BTC", "USDT");
            // The loop posts one trade every 20 ms until _stop is cancelled, so market orders and
            // resting orders see fresh prices.
            _ticker = Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested)
                {
                    var price = Volatile.Read(ref _price);
                    if (price > 0)
                        _host.AddTrades(Symbol, new BinanceStandInTrade(DateTime.UtcNow, (decimal)price, 1));
                    // A Hyperliquid lead's BTC trades there and, under its name, on the Binance host.
                    if (price > 0 && Volatile.Read(ref _hyperliquid) is { } hyperliquid)
                    {
                        // Once a Hyperliquid server is set, its BTC gets trades too, along with
                        // the BTC symbol on the Binance host.
                        hyperliquid.AddTrade("BTC", true, (decimal)price, 0.001m, DateTime.UtcNow);
                        _host.AddTrades("BTC", new BinanceStandInTrade(DateTime.UtcNow, (decimal)price, 1));
                    }

                    await Task.Delay(20);
                }
            });
        }

        public async Task DisposeAsync()
        {
            // Running copiers are stopped and their configurations deleted before the ticker ends
            // and the connections are disconnected.
            foreach (var config in _configurations)
            {
                if (_runner.GetRunning(config.Id) != null)
                    _runner.Toggle(config);
                TradeCopierConfigurationManager.Instance.DeleteConfiguration(config.Id);
            }

            // The ticker is stopped and awaited before the connections and the host go away.
            _stop.Cancel();
            await _ticker;
            foreach (var connection in _connections)
            {
                Session.Instance.ConfiguredConnections.Remove(connection);
                await connection.Client.Disconnect();
                connection.Disconnect();
                // The session's accounts of each connection are removed, with the list copied
                // first because the collection changes.
                foreach (var account in Session.Instance.Accounts.Where(x => ReferenceEquals(x.Connection, connection)).ToList())
                    Session.Instance.Accounts.Remove(account);
            }

            await _host.DisposeAsync();
            foreach (var standIn in _standIns)
                await standIn.DisposeAsync();
            // Clears the relay address HyperliquidLead may have set.
            Environment.SetEnvironmentVariable("GALTEVAN_WALLETCONNECT_RELAY", null);
            using var context = Session.Instance.DbContextFactory.GetContext();
            // Removes the connection rows this test added, with their option rows loaded
            // alongside.
            context.Connections.RemoveRange(context.Connections.Include(x => x.Options).Where(x => _rows.Contains(x.Id)));
            context.SaveChanges();
        }

        [Fact]
        public async Task ChangedProtectiveStop_StaysCappedToTheFollowersPosition()
        {
            var (lead, a, b) = await ThreeAccounts();
            await Submit(lead, OrderAction.Buy, OrderType.Market, 3);
            // The copier starts while the lead holds 3, so the followers hold 2 after its next buy.
            Start(CopyMode.Order, lead, a, b);
            // The lead goes from 3 to 5 and each follower buys 2.
            await Submit(lead, OrderAction.Buy, OrderType.Market, 2);
            await WaitFor(() => Signed(a) == 2);

            // The stop of 5 is capped to the follower's 2. After the move to 95 the copy is still
            // 2.
            var stop = await Submit(lead, OrderAction.Sell, OrderType.StopMarket, 5, stop: 90, oco: "G1");
            Order FollowerStop() => a.GetOrdersSnapshot().SingleOrDefault(order => order.OrderType == OrderType.StopMarket);
            await WaitFor(() => FollowerStop()?.OrderState == OrderState.Working);
            Assert.True(await lead.ChangeOrderAsync(stop.Guid, null, null, 95));
            await WaitFor(() => FollowerStop().StopPrice == 95);
            Assert.Equal(2, FollowerStop().Quantity);

            // 94 passes the 95 stop: the lead's 5 and the follower's 2 are both sold, leaving all
            // of them flat.
            Volatile.Write(ref _price, 94);
            await WaitFor(() => Signed(lead) == 0 && FollowerStop().OrderState == OrderState.Filled);
            Assert.Equal(0, Signed(a));
        }

        [Fact]
        public async Task QuantityOnlyChange_ThatTheCapAbsorbs_IsNoFailure()
        {
            var (lead, a, b) = await ThreeAccounts();
            var engine = Start(CopyMode.Order, lead, a, b);
            var failures = new List<string>();
            engine.WorkingOrderMutationFailed += (_, e) => failures.Add(e.ErrorMessage);
            await Submit(lead, OrderAction.Buy, OrderType.Market, 1);
            await WaitFor(() => Signed(a) == 1 && Signed(b) == 1);
            // The stop of 4 is copied as 1, each follower's position.
            var stop = await Submit(lead, OrderAction.Sell, OrderType.StopMarket, 4, stop: 90, oco: "G1");
            await WaitFor(() => new[] { a, b }.All(follower => follower.GetOrdersSnapshot()
                .Any(order => order.OrderType == OrderType.StopMarket && order.OrderState == OrderState.Working)));

            // The followers' stops stay 1; a copy queued after the change is placed once it is mirrored.
            Assert.True(await lead.ChangeOrderAsync(stop.Guid, 2, null, null));
            // This limit is the copy queued after the change. It must be placed, and the change
            // the cap absorbed must raise no failure.
            await Submit(lead, OrderAction.Buy, OrderType.Limit, 1, limit: 80);
            await WaitFor(() => a.GetOrdersSnapshot().Any(order => order.OrderType == OrderType.Limit && order.OrderState == OrderState.Working));
            Assert.Empty(failures);
        }

        [Fact]
        public async Task OrderMode_TheLeadersFill_LeavesTheFollowersCopyToFill()
        {
            var (lead, a, b) = await ThreeAccounts();
            var engine = Start(CopyMode.Order, lead, a, b);
            var failures = new List<string>();
            engine.WorkingOrderMutationFailed += (_, e) => failures.Add(e.ErrorMessage);
            // A buy limit at 95 rests while the price is 100, on the lead and on its copy.
            var entry = await Submit(lead, OrderAction.Buy, OrderType.Limit, 2, limit: 95);
            Order FollowerEntry() => a.GetOrdersSnapshot().SingleOrDefault(order => order.OrderType == OrderType.Limit);
            await WaitFor(() => FollowerEntry()?.OrderState == OrderState.Working);

            // Moved through the price, the lead's entry fills; the follower's rests at 95.
            Assert.True(await lead.ChangeOrderAsync(entry.Guid, null, 101, null));
            await WaitFor(() => entry.OrderState == OrderState.Filled);
            // 94 reaches the follower's 95 limit, so the follower ends long 2, with no mutation
            // failure reported.
            Volatile.Write(ref _price, 94);
            await WaitFor(() => Signed(a) == 2);
            Assert.Empty(failures);
        }

        [Theory]
        [InlineData(CopyMode.Execution)]
        [InlineData(CopyMode.FastMarket)]
        public async Task FillModes_MirrorTheLeadersCancelOfAProtectiveStop(CopyMode mode)
        {
            // The fill modes also copy the lead's protective stop and must mirror its cancel.
            var (lead, a, b) = await ThreeAccounts();
            Start(mode, lead, a, b);
            await Submit(lead, OrderAction.Buy, OrderType.Market, 2);
            await WaitFor(() => Signed(a) == 2);

            var stop = await Submit(lead, OrderAction.Sell, OrderType.StopMarket, 2, stop: 90, oco: "G1");
            Order FollowerStop() => a.GetOrdersSnapshot().SingleOrDefault(order => order.OrderType == OrderType.StopMarket);
            await WaitFor(() => FollowerStop()?.OrderState == OrderState.Working);
            Assert.True(await lead.CancelOrderAsync(stop.Guid));
            await WaitFor(() => FollowerStop().OrderState == OrderState.Cancelled);
        }

        [Fact]
        public async Task RestingOrder_OfTheSameInstrument_KeepsItsQuantity_WhenTheFollowerHoldsIt()
        {
            // a buys 2 at 45.5 and the price then falls to 41 before the copier starts.
            var (lead, a, b) = await ThreeAccounts(45.5);
            await Submit(a, OrderAction.Buy, OrderType.Market, 2);
            Volatile.Write(ref _price, 41);
            Start(CopyMode.Order, lead, a, b);

            await Submit(lead, OrderAction.Buy, OrderType.Limit, 2, limit: 40);
            Order FollowerEntry() => a.GetOrdersSnapshot().SingleOrDefault(order => order.OrderType == OrderType.Limit);
            await WaitFor(() => FollowerEntry()?.OrderState == OrderState.Working);
            // The copy of the lead's 2 at 40 stays 2 even though a already holds 2 of the same
            // instrument.
            Assert.Equal(2, FollowerEntry().Quantity);
        }

        [Fact]
        public async Task Menu_ImportsAConfigurationFile_StartsIt_AndFlattensItsFollowers()
        {
            var (lead, a, b) = await ThreeAccounts();
            var path = Path.Combine(TestHome.Root, Guid.NewGuid().ToString("N") + ".json");
            // The file uses camelCase property names and gives the mode as text, naming the
            // accounts as the account lists show them.
            File.WriteAllText(path, $$"""
                {"name": "Imported", "masterAccountName": "{{lead.TradingDisplayName}}",
                 "followerAccountNames": ["{{a.TradingDisplayName}}", "{{b.TradingDisplayName}}"], "mode": "FastMarket"}
                """);

            // The imported configuration is recorded so DisposeAsync stops it if needed and
            // deletes it.
            var config = TradeCopierConfigurationManager.Instance.ImportConfiguration(path);
            _configurations.Add(config);
            // Toggle starts the configuration as the menu does, and GetRunning returns its engine.
            _runner.Toggle(config);
            var engine = _runner.GetRunning(config.Id);
            Assert.NotNull(engine);
            await Submit(lead, OrderAction.Buy, OrderType.Market, 2);
            await WaitFor(() => Signed(a) == 2 && Signed(b) == 2);

            // Only the followers are flattened; the lead keeps its 2.
            await TradeCopierRunner.FlattenFollowersAsync(engine);
            Assert.Equal((0d, 0d, 2d), (Signed(a), Signed(b), Signed(lead)));
            // A second Toggle stops the copier, and GetRunning then returns null.
            _runner.Toggle(config);
            Assert.Null(_runner.GetRunning(config.Id));
        }

        /// <summary>
        /// Also after the copier was stopped and started again from the menu: the new copier finds
        /// the earlier copies by the copier's mark.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task FlattenFollowers_CancelsTheirMirroredStops_SoThePriceThroughTheStopLeavesThemFlat(bool restarted)
        {
            var (lead, a, b) = await ThreeAccounts();
            var engine = Start(CopyMode.Order, lead, a, b);
            await Submit(lead, OrderAction.Buy, OrderType.Market, 2);
            await WaitFor(() => Signed(a) == 2 && Signed(b) == 2);
            await Submit(lead, OrderAction.Sell, OrderType.StopMarket, 2, stop: 90);
            Order[] FollowerStops() => new[] { a, b }.Select(follower => follower.GetOrdersSnapshot()
                .SingleOrDefault(order => order.OrderType == OrderType.StopMarket)).ToArray();
            await WaitFor(() => FollowerStops().All(order => order?.OrderState == OrderState.Working));
            if (restarted)
            {
                // Two toggles stop the copier and start a new engine, which is awaited until it
                // shows both followers.
                _runner.Toggle(_configurations.Last());
                _runner.Toggle(_configurations.Last());
                engine = _runner.GetRunning(_configurations.Last().Id);
                await WaitFor(() => engine.GetFollowerStates().Count == 2);
            }

            await TradeCopierRunner.FlattenFollowersAsync(engine);
            // 89 passes the 90 stop. The lead's stop sells its 2, while the followers, already
            // flat, must not be sold short.
            Volatile.Write(ref _price, 89);
            await WaitFor(() => Signed(lead) == 0 && FollowerStops().All(order => order.OrderState != OrderState.Working));
            // The followers stay flat, so the flatten also took their mirrored stops out of play.
            Assert.Equal((0d, 0d), (Signed(a), Signed(b)));
        }

        /// <summary>
        /// Hyperliquid reports the lead's one fill up to three times (the order's answer, its order
        /// update and its fill, each with its own time); each follower copies it once.
        /// </summary>
        [Fact]
        public async Task FillMode_AHyperliquidLeadsFill_IsCopiedOnce()
        {
            var (lead, paper, binance) = await HyperliquidLead();
            // Execution mode copies fills. The lead is the Hyperliquid broker account and the
            // followers are two local paper accounts.
            Start(CopyMode.Execution, lead, paper, binance);
            await Submit(lead, OrderAction.Buy, OrderType.Market, 0.03, symbol: "BTC");
            await WaitFor(() => Signed(paper, "BTC") == 0.03 && Signed(binance, "BTC") == 0.03);

            // Sold at the 64990 bid, the lead is flat, and so is each follower after one buy and one sell.
            await Submit(lead, OrderAction.Sell, OrderType.Market, 0.03, symbol: "BTC");
            await WaitFor(() => Signed(lead, "BTC") == 0 && Signed(paper, "BTC") == 0 && Signed(binance, "BTC") == 0);
            // Each follower holds exactly one buy and one sell of 0.03, so no reported fill was
            // copied twice.
            Assert.All(new[] { paper, binance }, follower => Assert.Equal(new[] { (OrderAction.Buy, 0.03), (OrderAction.Sell, 0.03) },
                follower.GetOrdersSnapshot().Select(order => (order.OrderAction, order.Quantity))));
        }

        /// <summary>
        /// Hyperliquid refuses 0.000001 BTC before sending it, before the copier makes its copy:
        /// the followers get none. The lead's orders before and after it are copied.
        /// </summary>
        [Fact]
        public async Task OrderMode_AHyperliquidLeadsOrderRefusedBeforeSending_LeavesNoCopy()
        {
            var (lead, paper, binance) = await HyperliquidLead();
            Start(CopyMode.Order, lead, paper, binance);
            // Submits a lead buy limit on BTC and waits until both followers hold an order of the
            // same quantity.
            async Task Copied(double quantity, double limit)
            {
                await Submit(lead, OrderAction.Buy, OrderType.Limit, quantity, limit: limit, symbol: "BTC");
                await WaitFor(() => new[] { paper, binance }.All(follower => follower.GetOrdersSnapshot().Any(order => order.Quantity == quantity)));
            }

            await Copied(0.001, 60000);
            // The lead's 0.000001 order comes back rejected.
            var refused = await Submit(lead, OrderAction.Buy, OrderType.Limit, 0.000001, limit: 60000, symbol: "BTC");
            Assert.Equal(OrderState.Rejected, refused.OrderState);
            await Copied(0.002, 59000);
            // The followers' working orders are exactly the two accepted ones, in order; the
            // rejected order left none.
            Assert.All(new[] { paper, binance }, follower => Assert.Equal(new[] { (0.001, 60000d), (0.002, 59000d) }, follower.GetOrdersSnapshot()
                .Where(order => order.OrderState == OrderState.Working).Select(order => (order.Quantity, order.LimitPrice))));
        }

        /// <summary>
        /// The local paper accounts of three Binance connections loaded from their rows, the
        /// stand-in trading at the price.
        /// </summary>
        private async Task<(Account Lead, Account A, Account B)> ThreeAccounts(double price = 100)
        {
            // The price is set before the connections load, so the ticker is already trading at it
            // when they connect.
            Volatile.Write(ref _price, price);
            return (await BinancePaper(), await BinancePaper(), await BinancePaper());
        }

        /// <summary>
        /// A Binance connection whose ServerName points at the Binance host's REST address.
        /// </summary>
        private async Task<Account> BinancePaper() =>
            Paper(await Load("Binance", ("APIKey", "key"), ("APISecret", "secret"), ("ServerName", _host.RestAddress)));

        /// <summary>
        /// The broker account of a Hyperliquid connection loaded from its row, its wallet connected
        /// (Hyperliquid > Connect wallet, funding 5000 USDC) against the Hyperliquid and wallet
        /// stand-ins; that connection's local paper account and a Binance local paper account. The
        /// stand-in's BTC book is 64990 / 65010, and BTC trades at 65000 there and on the Binance host.
        /// </summary>
        private async Task<(Account Lead, Account Paper, Account Binance)> HyperliquidLead()
        {
            var server = await HyperliquidStandInServer.StartAsync();
            _standIns.Add(server);
            server.AddPerp("BTC", 5, 40, 65000m);
            server.AddRestingOrder("BTC", true, 64990m, 1m);
            server.AddRestingOrder("BTC", false, 65010m, 1m);
            // The wallet server is started against this Hyperliquid server's address.
            var wallet = await WalletStandIn.WalletStandInServer.StartAsync("0x8f2a55949038a9610f50fb23b5883af3b4ecb3c3bb792cbcefbd1542c692be63", server.BaseAddress);
            _standIns.Add(wallet);
            // The relay variable points the wallet flow at the wallet server; DisposeAsync clears
            // it.
            Environment.SetEnvironmentVariable("GALTEVAN_WALLETCONNECT_RELAY", wallet.BaseAddress.ToString());
            var connection = (HyperliquidConnection)await Load("Hyperliquid", ("ApiAddress", server.BaseAddress.ToString()));
            // The wallet connect flow is driven with steps that fund 5000. The broker account then
            // appears with that starting capital.
            Assert.True(await new HyperliquidWalletConnectFlow(connection).ConnectAsync(new HyperliquidTests.WalletSteps(5000m)));
            Account Broker() => Session.Instance.Accounts.SingleOrDefault(x => ReferenceEquals(x.Connection, connection) && x.AccountType == AccountType.Broker);
            await WaitFor(() => Broker()?.StartingCapital == 5000);
            // The Binance host gets a BTC symbol quoted in USDC, so the Binance follower can trade
            // the lead's "BTC".
            _host.AddSymbol("BTC", "BTC", "USDC");
            Volatile.Write(ref _price, 65000);
            // Set last, once the price is 65000. From here the ticker also posts BTC trades to
            // both servers.
            Volatile.Write(ref _hyperliquid, server);
            return (Broker(), Paper(connection), await BinancePaper());
        }

        /// <summary>
        /// A connection of the provider loaded by the session from its row, connected.
        /// </summary>
        private async Task<ConnectionBase> Load(string provider, params (string Name, string Value)[] options)
        {
            // The GUID keeps each row name unique in the shared session database.
            var row = new Connection { Name = $"Copier {provider} {Guid.NewGuid():N}" };
            using (var context = Session.Instance.DbContextFactory.GetContext())
            {
                row.DataProviderId = context.DataProviders.Single(x => x.Code == provider).Id;
                // AutoConnect True is added to the given options, so the session connects the
                // connection as it loads it.
                row.Options = options.Select(x => new ConnectionOption { Name = x.Name, Value = x.Value })
                    .Append(new ConnectionOption { Name = "AutoConnect", Value = "True" }).ToList();
                context.Connections.Add(row);
                context.SaveChanges();
            }

            // The row id is recorded before loading, so DisposeAsync removes the row even if the
            // load fails.
            _rows.Add(row.Id);
            Session.Instance.LoadConfiguredConnections();
            var connection = Assert.IsAssignableFrom<ConnectionBase>(Session.Instance.GetConnection(row.Id));
            _connections.Add(connection);
            // Waits until the connection is connected and its local paper account exists.
            await WaitFor(() => connection.IsConnected && Paper(connection) != null);
            return connection;
        }

        /// <summary>
        /// SingleOrDefault gives null while the account does not exist yet, which the waits above
        /// rely on.
        /// </summary>
        private static Account Paper(ConnectionBase connection) =>
            Session.Instance.Accounts.SingleOrDefault(x => ReferenceEquals(x.Connection, connection) && x.IsActive && x.AccountType == AccountType.LocalPaper);

        /// <summary>
        /// Stores the configuration (the accounts named as the account lists show them) and starts
        /// it as the menu does.
        /// </summary>
        private TradeCopierEngine Start(CopyMode mode, Account lead, params Account[] followers)
        {
            // Accounts are named by TradingDisplayName, as the account lists show them. The random
            // name keeps configurations apart.
            var config = new TradeCopierConfiguration { Name = "Copier " + Guid.NewGuid().ToString("N"), MasterAccountName = lead.TradingDisplayName, Mode = mode };
            config.FollowerAccountNames.AddRange(followers.Select(follower => follower.TradingDisplayName));
            TradeCopierConfigurationManager.Instance.SaveConfiguration(config);
            _configurations.Add(config);
            // Saved through the shared manager and started by Toggle, as the menu does. IsType
            // asserts the runner returned an engine.
            _runner.Toggle(config);
            return Assert.IsType<TradeCopierEngine>(_runner.GetRunning(config.Id));
        }

        private static async Task<Order> Submit(Account account, OrderAction action, OrderType type, double quantity,
            double limit = 0, double stop = 0, string oco = null, string symbol = Symbol)
        {
            var order = new Order { OrderAction = action, OrderType = type, Quantity = quantity, LimitPrice = limit, StopPrice = stop, Oco = oco };
            // The instrument carries the account's own connection id.
            await account.SubmitPreparedOrderAsync(order, new Instrument { Symbol = symbol, ConnectionId = account.Connection.Id });
            // A market order waits for the stand-in's next trade.
            if (type == OrderType.Market)
                await WaitFor(() => order.OrderState == OrderState.Filled);
            return order;
        }

        /// <summary>
        /// Longs count positive and shorts negative for the symbol, BTCUSDT by default.
        /// </summary>
        private static double Signed(Account account, string symbol = Symbol) => account.GetPositionsSnapshot()
            .Where(position => position.Instrument?.Symbol == symbol)
            .Sum(position => position.MarketPosition == MarketPosition.Short ? -position.Quantity : position.Quantity);

        /// <summary>
        /// Uses the shared polling helper with its default 10 s limit.
        /// </summary>
        private static Task WaitFor(Func<bool> condition) => TradeCopierTests.WaitFor(condition);
    }
}
