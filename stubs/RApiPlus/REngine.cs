// Stand-in for Rithmic R|API+ (com.omnesys.rapi.REngine): the engine the GalteVan Rithmic client
// drives. Written from the client's calls. Instead of connecting to Rithmic it works against the
// in-process simulation (RithmicSimulation), which tests seed.
//
// Every request returns at once; its answer arrives later through the RCallbacks given at login,
// raised on a thread-pool task. Each engine has one ordered callback queue, so the callbacks of one
// engine never overlap and keep the order of the events. Calls that cannot be accepted (engine shut
// down, plant not logged in, unknown account, bad order parameters) throw OMException.
//
// Plants: login() opens Market Data, Trading System, PnL and History for every non-empty connect
// point (PnL uses the trading-system user); each gets Alert ConnectionOpened then LoginComplete,
// or LoginFailed when the credentials do not match RithmicSimulation.SetCredentials.
// loginRepository() does the same for the Repository plant. logout() closes the plants
// (ConnectionClosed) and drops all subscriptions.

using com.omnesys.omne.om;

namespace com.omnesys.rapi
{
    public class REngine
    {
        private readonly object _queueLock = new();
        private readonly Dictionary<string, string> _environment = new(StringComparer.Ordinal);
        private readonly HashSet<ConnectionId> _connections = new();
        private readonly Dictionary<string, SimMarketDataSubscription> _marketData = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<SimBarBuilder> _liveBars = new();
        private readonly Dictionary<AccountFeed, HashSet<string>> _accountFeeds = new();
        private Task _queueTail = Task.CompletedTask;
        private RCallbacks _callbacks;
        private RCallbacks _repositoryCallbacks;
        private bool _repositoryLoggedIn;
        private volatile bool _isShutdown;

        public REngine(REngineParams engineParams)
        {
            if (engineParams == null)
            {
                throw new OMException("Engine parameters are missing.");
            }

            if (string.IsNullOrWhiteSpace(engineParams.AppName))
            {
                throw new OMException("AppName is required.");
            }

            foreach (AccountFeed feed in Enum.GetValues<AccountFeed>())
            {
                _accountFeeds[feed] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            RithmicSimulation.Register(this);
        }

        // ----- environment -----

        public void setEnvironmentVariable(string environmentKey, string name, string value)
        {
            lock (RithmicSimulation.Sync)
            {
                EnsureAlive();
                // The stored values are never read back, because nothing in this stub consults
                // _environment. R|API+, by contrast, takes a login's connection settings from the
                // variables stored under its environment key.
                _environment[(environmentKey ?? string.Empty) + "|" + name] = value;
            }
        }

        public void unsetEnvironmentVariable(string environmentKey, string name)
        {
            lock (RithmicSimulation.Sync)
            {
                EnsureAlive();
                _environment.Remove((environmentKey ?? string.Empty) + "|" + name);
            }
        }

        // ----- logins -----

        public void loginRepository(RCallbacks callbacks, string environmentKey, string user, string password, string connectPoint)
        {
            lock (RithmicSimulation.Sync)
            {
                EnsureAlive();
                if (callbacks == null)
                {
                    throw new OMException("Callbacks are required.");
                }

                if (_repositoryLoggedIn)
                {
                    throw new OMException("Already logged in to the repository.");
                }

                if (string.IsNullOrWhiteSpace(connectPoint))
                {
                    throw new OMException("No repository connect point was given.");
                }

                _repositoryCallbacks = callbacks;
                // The environment key is not used here, and neither is the connect point's value
                // beyond the blank check above. Only the credentials registered with the
                // simulation decide whether the login succeeds, and no network connection is made.
                bool accepted = RithmicSimulation.CredentialsMatch(user, password);
                _repositoryLoggedIn = accepted;
                PostAlert(callbacks, ConnectionId.Repository, AlertType.ConnectionOpened, "connection opened", RithmicSimulation.LoginLatencyMs);
                PostAlert(callbacks, ConnectionId.Repository,
                    accepted ? AlertType.LoginComplete : AlertType.LoginFailed,
                    accepted ? "login complete" : "login failed: invalid user name or password");
            }
        }

        public void logoutRepository()
        {
            lock (RithmicSimulation.Sync)
            {
                EnsureAlive();
                if (!_repositoryLoggedIn)
                {
                    return;
                }

                _repositoryLoggedIn = false;
                PostAlert(_repositoryCallbacks, ConnectionId.Repository, AlertType.ConnectionClosed, "connection closed");
            }
        }

        /// <summary>
        /// Lists the agreements still to accept (accepted false) or those already accepted.
        /// </summary>
        public void listAgreements(bool accepted, object context)
        {
            lock (RithmicSimulation.Sync)
            {
                EnsureAlive();
                if (!_repositoryLoggedIn)
                {
                    throw new OMException("listAgreements requires a repository login.");
                }

                AgreementListInfo info = new AgreementListInfo { Agreements = RithmicSimulation.ListAgreements(accepted) };
                Enqueue(_repositoryCallbacks, callbacks => callbacks.AgreementList(info));
            }
        }

        public void login(
            RCallbacks callbacks,
            string mdEnvironmentKey,
            string mdUser,
            string mdPassword,
            string mdConnectPoint,
            string tsEnvironmentKey,
            string tsUser,
            string tsPassword,
            string tsConnectPoint,
            string pnlConnectPoint,
            string ihEnvironmentKey,
            string ihUser,
            string ihPassword,
            string ihConnectPoint)
        {
            lock (RithmicSimulation.Sync)
            {
                EnsureAlive();
                if (callbacks == null)
                {
                    throw new OMException("Callbacks are required.");
                }

                if (_connections.Count > 0)
                {
                    throw new OMException("Already logged in; call logout first.");
                }

                // Only whether each connect point is blank matters here; its value and the three
                // environment keys are ignored. R|API+, by contrast, resolves them to the servers
                // it connects to.
                List<(ConnectionId Id, string User, string Password)> plants = new();
                if (!string.IsNullOrWhiteSpace(mdConnectPoint))
                {
                    plants.Add((ConnectionId.MarketData, mdUser, mdPassword));
                }

                if (!string.IsNullOrWhiteSpace(tsConnectPoint))
                {
                    plants.Add((ConnectionId.TradingSystem, tsUser, tsPassword));
                }

                if (!string.IsNullOrWhiteSpace(pnlConnectPoint))
                {
                    plants.Add((ConnectionId.PnL, tsUser, tsPassword));
                }

                if (!string.IsNullOrWhiteSpace(ihConnectPoint))
                {
                    plants.Add((ConnectionId.History, ihUser, ihPassword));
                }

                if (plants.Count == 0)
                {
                    throw new OMException("No connect point was given.");
                }

                _callbacks = callbacks;
                bool first = true;
                foreach ((ConnectionId id, string user, string password) in plants)
                {
                    bool accepted = RithmicSimulation.CredentialsMatch(user, password);
                    if (accepted)
                    {
                        _connections.Add(id);
                    }

                    PostAlert(callbacks, id, AlertType.ConnectionOpened, "connection opened", first ? RithmicSimulation.LoginLatencyMs : 0);
                    PostAlert(callbacks, id,
                        accepted ? AlertType.LoginComplete : AlertType.LoginFailed,
                        accepted ? "login complete" : "login failed: invalid user name or password");
                    first = false;
                }
            }
        }

        public void logout()
        {
            lock (RithmicSimulation.Sync)
            {
                EnsureAlive();
                foreach (ConnectionId id in _connections.ToList())
                {
                    PostAlert(_callbacks, id, AlertType.ConnectionClosed, "connection closed");
                }

                _connections.Clear();
                ClearSubscriptions();
            }
        }

        /// <summary>
        /// Logs out of everything; the engine accepts no further calls and raises no further
        /// callbacks. Calling it again does nothing.
        /// </summary>
        public void shutdown()
        {
            lock (RithmicSimulation.Sync)
            {
                if (_isShutdown)
                {
                    return;
                }

                logoutRepository();
                logout();
                _isShutdown = true;
            }

            RithmicSimulation.Unregister(this);
        }

        // ----- accounts, routes, reference data -----

        public void getAccounts(object context)
        {
            lock (RithmicSimulation.Sync)
            {
                Require(ConnectionId.TradingSystem, "getAccounts");
                AccountListInfo info = new AccountListInfo { Accounts = RithmicSimulation.ListAccounts() };
                Post(callbacks => callbacks.AccountList(info));
            }
        }

        public void listTradeRoutes(object context)
        {
            lock (RithmicSimulation.Sync)
            {
                Require(ConnectionId.TradingSystem, "listTradeRoutes");
                TradeRouteListInfo info = new TradeRouteListInfo { RpCode = 0, TradeRoutes = RithmicSimulation.ListTradeRoutes() };
                Post(callbacks => callbacks.TradeRouteList(info));
            }
        }

        public void listExchanges(object context)
        {
            lock (RithmicSimulation.Sync)
            {
                RequireAnyPlant("listExchanges");
                ExchangeListInfo info = new ExchangeListInfo { Exchanges = RithmicSimulation.ListExchanges() };
                Post(callbacks => callbacks.ExchangeList(info));
            }
        }

        /// <summary>
        /// Answers with RefData carrying this context; RpCode 7 when the instrument is unknown.
        /// </summary>
        public void getRefData(string exchange, string symbol, object context)
        {
            lock (RithmicSimulation.Sync)
            {
                RequireAnyPlant("getRefData");
                RefDataInfo info = RithmicSimulation.GetRefData(exchange, symbol, context);
                Post(callbacks => callbacks.RefData(info));
            }
        }

        /// <summary>
        /// Answers with one InstrumentSearch holding every instrument of the exchange (all
        /// exchanges when blank) that matches all the terms.
        /// </summary>
        public void searchInstrument(string exchange, IEnumerable<SearchTerm> searchTerms, object context)
        {
            lock (RithmicSimulation.Sync)
            {
                RequireAnyPlant("searchInstrument");
                InstrumentSearchInfo info = new InstrumentSearchInfo { RpCode = 0, Instruments = RithmicSimulation.Search(exchange, searchTerms) };
                Post(callbacks => callbacks.InstrumentSearch(info));
            }
        }

        // ----- market data -----

        /// <summary>
        /// Streams an instrument's market data (see SubscriptionFlags). A repeated subscribe adds
        /// flags. The current best quote and book levels are sent at once when the instrument has
        /// traded; prints come with each later trade.
        /// </summary>
        public void subscribe(string exchange, string symbol, SubscriptionFlags flags)
        {
            lock (RithmicSimulation.Sync)
            {
                Require(ConnectionId.MarketData, "subscribe");
                SimInstrument instrument = RithmicSimulation.FindInstrument(exchange, symbol)
                    ?? throw new OMException($"No data for instrument {exchange}:{symbol}.");
                string key = RithmicSimulation.InstrumentKey(exchange, symbol);
                if (!_marketData.TryGetValue(key, out SimMarketDataSubscription subscription))
                {
                    subscription = new SimMarketDataSubscription();
                    _marketData[key] = subscription;
                }

                SubscriptionFlags added = flags & ~subscription.Flags;
                subscription.Flags |= flags;
                SimTrade last = instrument.LastTrade;
                if (last == null)
                {
                    return;
                }

                if ((added & SubscriptionFlags.Best) != 0)
                {
                    SendBest(instrument, last);
                }

                if ((added & SubscriptionFlags.Quotes) != 0)
                {
                    SendBookLevels(instrument, last, subscription);
                }
            }
        }

        public void unsubscribe(string exchange, string symbol)
        {
            lock (RithmicSimulation.Sync)
            {
                EnsureAlive();
                _marketData.Remove(RithmicSimulation.InstrumentKey(exchange, symbol));
            }
        }

        /// <summary>
        /// Sends the whole current book as one LimitOrderBook (empty when the instrument has not
        /// traded yet).
        /// </summary>
        public void rebuildBook(string exchange, string symbol)
        {
            lock (RithmicSimulation.Sync)
            {
                Require(ConnectionId.MarketData, "rebuildBook");
                SimInstrument instrument = RithmicSimulation.FindInstrument(exchange, symbol)
                    ?? throw new OMException($"No data for instrument {exchange}:{symbol}.");
                SimTrade last = instrument.LastTrade;
                (SortedDictionary<double, int> bids, SortedDictionary<double, int> asks) = RithmicSimulation.BuildBook(instrument, last);
                OrderBookInfo info = new OrderBookInfo
                {
                    RpCode = 0,
                    Exchange = instrument.Exchange,
                    Symbol = instrument.Symbol,
                    Bids = bids.Select(level => NewBid(instrument, last, level.Key, level.Value)).ToList(),
                    Asks = asks.Select(level => NewAsk(instrument, last, level.Key, level.Value)).ToList()
                };
                Post(callbacks => callbacks.LimitOrderBook(info));
            }
        }

        /// <summary>
        /// Sends one Bar per bar built from the trades in the requested range (Context taken from
        /// the request), then BarReplay with RpCode 0, or RpCode 7 when there were none.
        /// </summary>
        public void replayBars(ReplayBarParams replayParams)
        {
            lock (RithmicSimulation.Sync)
            {
                Require(ConnectionId.History, "replayBars");
                if (replayParams == null)
                {
                    throw new OMException("Replay parameters are missing.");
                }

                List<BarInfo> bars = RithmicSimulation.ReplayBars(replayParams);
                foreach (BarInfo bar in bars)
                {
                    Post(callbacks => callbacks.Bar(bar));
                }

                BarReplayInfo done = new BarReplayInfo
                {
                    Context = replayParams.Context,
                    RpCode = bars.Count > 0 ? 0 : RithmicSimulation.NoDataRpCode
                };
                Post(callbacks => callbacks.BarReplay(done));
            }
        }

        /// <summary>
        /// Live bars: every later trade sends the bar it went into (still forming), with the
        /// subscription's Context.
        /// </summary>
        public void subscribeBar(BarParams barParams)
        {
            lock (RithmicSimulation.Sync)
            {
                Require(ConnectionId.History, "subscribeBar");
                if (barParams == null)
                {
                    throw new OMException("Bar parameters are missing.");
                }

                SimInstrument instrument = RithmicSimulation.FindInstrument(barParams.Exchange, barParams.Symbol)
                    ?? throw new OMException($"No data for instrument {barParams.Exchange}:{barParams.Symbol}.");
                _liveBars.Add(new SimBarBuilder(barParams, instrument));
            }
        }

        public void unsubscribeBar(BarParams barParams)
        {
            lock (RithmicSimulation.Sync)
            {
                EnsureAlive();
                _liveBars.RemoveAll(builder => ReferenceEquals(builder.Params, barParams)
                    || (barParams != null && Equals(builder.Params.Context, barParams.Context)
                        && string.Equals(RithmicSimulation.InstrumentKey(builder.Params.Exchange, builder.Params.Symbol),
                            RithmicSimulation.InstrumentKey(barParams.Exchange, barParams.Symbol), StringComparison.Ordinal)));
            }
        }

        // ----- account subscriptions and replays -----

        public void subscribeOrder(AccountInfo account)
        {
            SubscribeAccount(account, AccountFeed.Orders, ConnectionId.TradingSystem, "subscribeOrder");
        }

        public void subscribeBracket(AccountInfo account)
        {
            SubscribeAccount(account, AccountFeed.Brackets, ConnectionId.TradingSystem, "subscribeBracket");
        }

        public void subscribePnl(AccountInfo account)
        {
            SubscribeAccount(account, AccountFeed.Pnl, ConnectionId.PnL, "subscribePnl");
        }

        /// <summary>
        /// Subscribes and, when the account has an auto-liquidate threshold, sends it at once.
        /// </summary>
        public void subscribeAutoLiquidate(AccountInfo account)
        {
            lock (RithmicSimulation.Sync)
            {
                SimAccount simAccount = SubscribeAccount(account, AccountFeed.AutoLiquidate, ConnectionId.TradingSystem, "subscribeAutoLiquidate");
                AutoLiquidateInfo info = RithmicSimulation.BuildAutoLiquidateInfo(simAccount, simAccount.ToAccountInfo());
                if (info != null)
                {
                    Post(callbacks => callbacks.AutoLiquidate(info));
                }
            }
        }

        public void replayOpenOrders(AccountInfo account, object context)
        {
            lock (RithmicSimulation.Sync)
            {
                SimAccount simAccount = RequireAccount(account, ConnectionId.TradingSystem, "replayOpenOrders");
                OrderReplayInfo info = new OrderReplayInfo { RpCode = 0, Context = context, Orders = RithmicSimulation.ListOrders(simAccount, true, 0, 0) };
                Post(callbacks => callbacks.OpenOrderReplay(info));
            }
        }

        /// <summary>
        /// All orders of the account entered between the two times (seconds since the epoch);
        /// 0 and 0 means all.
        /// </summary>
        public void replayAllOrders(AccountInfo account, int startSsboe, int endSsboe, object context)
        {
            lock (RithmicSimulation.Sync)
            {
                SimAccount simAccount = RequireAccount(account, ConnectionId.TradingSystem, "replayAllOrders");
                OrderReplayInfo info = new OrderReplayInfo { RpCode = 0, Context = context, Orders = RithmicSimulation.ListOrders(simAccount, false, startSsboe, endSsboe) };
                Post(callbacks => callbacks.OrderReplay(info));
            }
        }

        public void replayExecutions(AccountInfo account, int startSsboe, int endSsboe, object context)
        {
            lock (RithmicSimulation.Sync)
            {
                SimAccount simAccount = RequireAccount(account, ConnectionId.TradingSystem, "replayExecutions");
                ExecutionReplayInfo info = new ExecutionReplayInfo { RpCode = 0, Context = context, Executions = RithmicSimulation.ListExecutions(simAccount, startSsboe, endSsboe) };
                Post(callbacks => callbacks.ExecutionReplay(info));
            }
        }

        public void replayBrackets(AccountInfo account, object context)
        {
            lock (RithmicSimulation.Sync)
            {
                SimAccount simAccount = RequireAccount(account, ConnectionId.TradingSystem, "replayBrackets");
                BracketReplayInfo info = new BracketReplayInfo { RpCode = 0, Context = context, Brackets = RithmicSimulation.ListBrackets(simAccount) };
                Post(callbacks => callbacks.BracketReplay(info));
            }
        }

        /// <summary>
        /// The account row followed by one row per instrument the account has traded.
        /// </summary>
        public void replayPnl(AccountInfo account, object context)
        {
            lock (RithmicSimulation.Sync)
            {
                SimAccount simAccount = RequireAccount(account, ConnectionId.PnL, "replayPnl");
                PnlReplayInfo info = new PnlReplayInfo { RpCode = 0, Context = context, PnlInfoList = RithmicSimulation.ListPnl(simAccount) };
                Post(callbacks => callbacks.PnlReplay(info));
            }
        }

        // ----- orders -----

        public void sendOrder(OrderParams orderParams)
        {
            lock (RithmicSimulation.Sync)
            {
                Require(ConnectionId.TradingSystem, "sendOrder");
                RithmicSimulation.SendOrder(this, orderParams, null);
            }
        }

        /// <summary>
        /// Sends the entry order; when it fills, its exit legs are entered (see BracketParams).
        /// A BracketUpdate for the entry's order number follows the submit and each leg change.
        /// </summary>
        public void sendBracketOrder(OrderParams orderParams, BracketParams bracketParams)
        {
            lock (RithmicSimulation.Sync)
            {
                Require(ConnectionId.TradingSystem, "sendBracketOrder");
                if (bracketParams == null)
                {
                    throw new OMException("Bracket parameters are missing.");
                }

                RithmicSimulation.SendOrder(this, orderParams, bracketParams);
            }
        }

        public void modifyOrder(ModifyOrderParams modifyParams)
        {
            lock (RithmicSimulation.Sync)
            {
                Require(ConnectionId.TradingSystem, "modifyOrder");
                RithmicSimulation.ModifyOrder(modifyParams);
            }
        }

        public void cancelOrder(AccountInfo account, string orderNum, string entryType, string userTag, string userMsg, object context)
        {
            lock (RithmicSimulation.Sync)
            {
                Require(ConnectionId.TradingSystem, "cancelOrder");
                RithmicSimulation.CancelOrder(this, account, orderNum, userMsg, context);
            }
        }

        // ----- used by the simulation (callers hold RithmicSimulation.Sync) -----

        internal void Post(Action<RCallbacks> raise)
        {
            Enqueue(_callbacks, raise);
        }

        internal bool Receives(AccountFeed feed, SimAccount account, bool isOrigin)
        {
            if (_isShutdown || !_connections.Contains(feed == AccountFeed.Pnl ? ConnectionId.PnL : ConnectionId.TradingSystem))
            {
                return false;
            }

            if (isOrigin && (feed == AccountFeed.Orders || feed == AccountFeed.Brackets))
            {
                return true;
            }

            return _accountFeeds[feed].Contains(account.Key);
        }

        internal void PublishTrade(SimInstrument instrument, SimTrade trade)
        {
            if (_isShutdown)
            {
                return;
            }

            if (_connections.Contains(ConnectionId.MarketData)
                && _marketData.TryGetValue(RithmicSimulation.InstrumentKey(instrument.Exchange, instrument.Symbol), out SimMarketDataSubscription subscription))
            {
                if ((subscription.Flags & SubscriptionFlags.Prints) != 0)
                {
                    TradeInfo print = new TradeInfo
                    {
                        Exchange = instrument.Exchange,
                        Symbol = instrument.Symbol,
                        Price = trade.Price,
                        Size = trade.Size,
                        Ssboe = RithmicSimulation.ToSsboe(trade.TimeUtc),
                        Usecs = RithmicSimulation.ToUsecs(trade.TimeUtc)
                    };
                    Post(callbacks => callbacks.TradePrint(print));
                }

                if ((subscription.Flags & SubscriptionFlags.Best) != 0)
                {
                    SendBest(instrument, trade);
                }

                if ((subscription.Flags & SubscriptionFlags.Quotes) != 0)
                {
                    SendBookLevels(instrument, trade, subscription);
                }
            }

            if (_connections.Contains(ConnectionId.History))
            {
                foreach (SimBarBuilder builder in _liveBars.Where(builder =>
                    string.Equals(RithmicSimulation.InstrumentKey(builder.Params.Exchange, builder.Params.Symbol),
                        RithmicSimulation.InstrumentKey(instrument.Exchange, instrument.Symbol), StringComparison.Ordinal)))
                {
                    BarInfo bar = builder.Add(trade, out _);
                    Post(callbacks => callbacks.Bar(bar));
                }
            }
        }

        internal void ForceLogout(string message)
        {
            if (_isShutdown)
            {
                return;
            }

            if (_repositoryLoggedIn)
            {
                PostAlert(_repositoryCallbacks, ConnectionId.Repository, AlertType.ForcedLogout, message);
                _repositoryLoggedIn = false;
            }

            foreach (ConnectionId id in _connections.ToList())
            {
                PostAlert(_callbacks, id, AlertType.ForcedLogout, message);
            }

            _connections.Clear();
            ClearSubscriptions();
        }

        internal void BreakConnection(ConnectionId id, string message, bool reconnect)
        {
            if (_isShutdown)
            {
                return;
            }

            bool isRepository = id == ConnectionId.Repository;
            bool wasOpen = isRepository ? _repositoryLoggedIn : _connections.Contains(id);
            if (!wasOpen)
            {
                return;
            }

            RCallbacks target = isRepository ? _repositoryCallbacks : _callbacks;
            if (isRepository)
            {
                _repositoryLoggedIn = false;
            }
            else
            {
                _connections.Remove(id);
            }

            PostAlert(target, id, AlertType.ConnectionBroken, message);
            if (!reconnect)
            {
                return;
            }

            EnqueueAction(() =>
            {
                lock (RithmicSimulation.Sync)
                {
                    if (_isShutdown || !ReferenceEquals(target, isRepository ? _repositoryCallbacks : _callbacks))
                    {
                        return;
                    }

                    if (isRepository)
                    {
                        _repositoryLoggedIn = true;
                    }
                    else
                    {
                        _connections.Add(id);
                    }
                }

                target.Alert(new AlertInfo { AlertType = AlertType.ConnectionOpened, ConnectionId = id, Message = "connection opened" });
                target.Alert(new AlertInfo { AlertType = AlertType.LoginComplete, ConnectionId = id, Message = "login complete" });
            }, 200);
        }

        internal void SendAlert(ConnectionId id, AlertType alertType, string message)
        {
            if (_isShutdown)
            {
                return;
            }

            if (id == ConnectionId.Repository ? _repositoryLoggedIn : _connections.Contains(id))
            {
                PostAlert(id == ConnectionId.Repository ? _repositoryCallbacks : _callbacks, id, alertType, message);
            }
        }

        /// <summary>
        /// Used by RithmicSimulation.Reset: the engine stops at once, without alerts.
        /// </summary>
        internal void Abandon()
        {
            lock (RithmicSimulation.Sync)
            {
                _isShutdown = true;
                _repositoryLoggedIn = false;
                _connections.Clear();
                ClearSubscriptions();
            }
        }

        // ----- helpers -----

        private SimAccount SubscribeAccount(AccountInfo account, AccountFeed feed, ConnectionId connection, string operation)
        {
            lock (RithmicSimulation.Sync)
            {
                SimAccount simAccount = RequireAccount(account, connection, operation);
                _accountFeeds[feed].Add(simAccount.Key);
                return simAccount;
            }
        }

        private SimAccount RequireAccount(AccountInfo account, ConnectionId connection, string operation)
        {
            Require(connection, operation);
            return RithmicSimulation.FindAccount(account) ?? throw new OMException($"{operation}: unknown account.");
        }

        private void SendBest(SimInstrument instrument, SimTrade trade)
        {
            (SortedDictionary<double, int> bids, SortedDictionary<double, int> asks) = RithmicSimulation.BuildBook(instrument, trade);
            BidInfo bid = bids.Count > 0 ? NewBid(instrument, trade, bids.First().Key, bids.First().Value) : null;
            AskInfo ask = asks.Count > 0 ? NewAsk(instrument, trade, asks.First().Key, asks.First().Value) : null;
            Post(callbacks => callbacks.BestBidAskQuote(bid, ask));
        }

        /// <summary>
        /// Sends the book levels that changed since the last batch (Size 0 for a level that went
        /// away), then EndQuote.
        /// </summary>
        private void SendBookLevels(SimInstrument instrument, SimTrade trade, SimMarketDataSubscription subscription)
        {
            (SortedDictionary<double, int> bids, SortedDictionary<double, int> asks) = RithmicSimulation.BuildBook(instrument, trade);
            List<BidInfo> bidUpdates = Diff(subscription.SentBids, bids).Select(level => NewBid(instrument, trade, level.Key, level.Value)).ToList();
            List<AskInfo> askUpdates = Diff(subscription.SentAsks, asks).Select(level => NewAsk(instrument, trade, level.Key, level.Value)).ToList();
            subscription.SentBids = bids;
            subscription.SentAsks = asks;

            foreach (BidInfo bid in bidUpdates)
            {
                Post(callbacks => callbacks.BidQuote(bid));
            }

            foreach (AskInfo ask in askUpdates)
            {
                Post(callbacks => callbacks.AskQuote(ask));
            }

            EndQuoteInfo end = new EndQuoteInfo { Exchange = instrument.Exchange, Symbol = instrument.Symbol };
            Post(callbacks => callbacks.EndQuote(end));
        }

        private static IEnumerable<KeyValuePair<double, int>> Diff(IDictionary<double, int> previous, IDictionary<double, int> current)
        {
            if (previous != null)
            {
                foreach (double price in previous.Keys.Where(price => !current.ContainsKey(price)))
                {
                    yield return new KeyValuePair<double, int>(price, 0);
                }
            }

            foreach (KeyValuePair<double, int> level in current)
            {
                if (previous == null || !previous.TryGetValue(level.Key, out int size) || size != level.Value)
                {
                    yield return level;
                }
            }
        }

        private static BidInfo NewBid(SimInstrument instrument, SimTrade trade, double price, int size)
        {
            return new BidInfo
            {
                Exchange = instrument.Exchange,
                Symbol = instrument.Symbol,
                Price = price,
                Size = size,
                NumOrders = size > 0 ? 1 : 0,
                UpdateType = UpdateType.Solo,
                Ssboe = trade == null ? 0 : RithmicSimulation.ToSsboe(trade.TimeUtc),
                Usecs = trade == null ? 0 : RithmicSimulation.ToUsecs(trade.TimeUtc)
            };
        }

        private static AskInfo NewAsk(SimInstrument instrument, SimTrade trade, double price, int size)
        {
            return new AskInfo
            {
                Exchange = instrument.Exchange,
                Symbol = instrument.Symbol,
                Price = price,
                Size = size,
                NumOrders = size > 0 ? 1 : 0,
                UpdateType = UpdateType.Solo,
                Ssboe = trade == null ? 0 : RithmicSimulation.ToSsboe(trade.TimeUtc),
                Usecs = trade == null ? 0 : RithmicSimulation.ToUsecs(trade.TimeUtc)
            };
        }

        private void ClearSubscriptions()
        {
            _marketData.Clear();
            _liveBars.Clear();
            foreach (HashSet<string> accounts in _accountFeeds.Values)
            {
                accounts.Clear();
            }
        }

        private void EnsureAlive()
        {
            if (_isShutdown)
            {
                throw new OMException("The engine has been shut down.");
            }
        }

        private void Require(ConnectionId connection, string operation)
        {
            EnsureAlive();
            if (!_connections.Contains(connection))
            {
                throw new OMException($"{operation} requires a {connection} login.");
            }
        }

        private void RequireAnyPlant(string operation)
        {
            EnsureAlive();
            if (_connections.Count == 0)
            {
                throw new OMException($"{operation} requires a login.");
            }
        }

        private void PostAlert(RCallbacks target, ConnectionId id, AlertType alertType, string message, int delayMs = 0)
        {
            AlertInfo alert = new AlertInfo { AlertType = alertType, ConnectionId = id, Message = message };
            Enqueue(target, callbacks => callbacks.Alert(alert), delayMs);
        }

        private void Enqueue(RCallbacks target, Action<RCallbacks> raise, int delayMs = 0)
        {
            if (target == null)
            {
                return;
            }

            EnqueueAction(() => raise(target), delayMs);
        }

        /// <summary>
        /// Appends work to this engine's callback queue: it runs on a thread-pool task after
        /// everything queued before it, and is skipped once the engine is shut down.
        /// </summary>
        private void EnqueueAction(Action work, int delayMs = 0)
        {
            if (_isShutdown)
            {
                return;
            }

            lock (_queueLock)
            {
                _queueTail = _queueTail.ContinueWith(async _ =>
                {
                    if (delayMs > 0)
                    {
                        await Task.Delay(delayMs).ConfigureAwait(false);
                    }

                    if (_isShutdown)
                    {
                        return;
                    }

                    try
                    {
                        work();
                    }
                    catch (Exception ex)
                    {
                        RithmicSimulation.Log("callback threw: " + ex);
                    }
                }, CancellationToken.None, TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default).Unwrap();
            }
        }
    }

    internal sealed class SimMarketDataSubscription
    {
        public SubscriptionFlags Flags { get; set; }
        public SortedDictionary<double, int> SentBids { get; set; }
        public SortedDictionary<double, int> SentAsks { get; set; }
    }
}
