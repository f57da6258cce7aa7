// STAND-IN ONLY (not part of the real R|API+): the in-process "Rithmic system" behind the REngine
// stand-in, and the small static surface tests use to seed it. Nothing here talks to a network.
//
// Seeding (all static, process-wide; call Reset() between tests and keep Rithmic tests in one
// non-parallel test collection):
//   Reset()                              forget everything and shut every live REngine down.
//   SetCredentials(user, password)       logins must match (null user: any login is accepted).
//   AddAgreement(mandatory, status)      listed by listAgreements(false, ...) while status is "active".
//   AddInstrument(exchange, symbol, ...) reference data, search results, exchange list; tick size
//                                        and point value drive quotes, bracket prices and PnL.
//   AddAccount(fcm, ib, account, ...)    listed by getAccounts; one trade route "SIM" (status UP) is
//                                        listed per account and instrument exchange.
//   SetAutoLiquidateThreshold(account, v) sends an AutoLiquidate update to subscribers.
//   AddTrade(exchange, symbol, price, size, timeUtc[, bid, ask])
//                                        appends a trade: it feeds bar replay, live prints, quotes,
//                                        order book and live bars, fills working orders it crosses
//                                        and re-marks PnL.
//   ForceLogout / BreakConnection / SendAlert  raise the connection alerts the client handles.
//
// Behaviour: see REngine.cs for each call. Callbacks run on thread-pool tasks, in order, per engine.

using System.Diagnostics;
using System.Globalization;

namespace com.omnesys.rapi
{
    public static partial class RithmicSimulation
    {
        /// <summary>
        /// RpCode sent when a request finds no data (unknown instrument, empty bar range).
        /// </summary>
        internal const int NoDataRpCode = 7;
        internal const int BookLevels = 5;
        internal const int LoginLatencyMs = 100;

        internal static readonly object Sync = new();

        private static readonly List<REngine> Engines = new();
        private static readonly Dictionary<string, SimInstrument> Instruments = new(StringComparer.OrdinalIgnoreCase);
        private static readonly List<SimAccount> Accounts = new();
        private static readonly List<AgreementInfo> Agreements = new();
        private static string _user;
        private static string _password;

        /// <summary>
        /// Forgets all seeded data, orders and positions, and shuts down every live engine.
        /// </summary>
        public static void Reset()
        {
            List<REngine> engines;
            lock (Sync)
            {
                engines = Engines.ToList();
                Engines.Clear();
                Instruments.Clear();
                Accounts.Clear();
                Agreements.Clear();
                Orders.Clear();
                Brackets.Clear();
                _nextOrderNum = 100001;
                _user = null;
                _password = null;
            }

            foreach (REngine engine in engines)
            {
                engine.Abandon();
            }
        }

        /// <summary>
        /// Logins must use this user (case-insensitive) and password. A null user accepts any login.
        /// </summary>
        public static void SetCredentials(string user, string password)
        {
            lock (Sync)
            {
                _user = user;
                _password = password;
            }
        }

        public static void AddAgreement(bool mandatory, string status = "active")
        {
            lock (Sync)
            {
                Agreements.Add(new AgreementInfo { Mandatory = mandatory, Status = status });
            }
        }

        /// <summary>
        /// Adds (or replaces) an instrument. For a continuous alias such as "ES", pass the contract
        /// it maps to as tradingExchange/tradingSymbol; otherwise they default to the instrument.
        /// expiration is yyyyMMdd.
        /// </summary>
        public static void AddInstrument(
            string exchange,
            string symbol,
            string description = null,
            string productCode = null,
            string expiration = null,
            double tickSize = 0.25,
            double pointValue = 50,
            string tradingExchange = null,
            string tradingSymbol = null)
        {
            if (string.IsNullOrWhiteSpace(exchange) || string.IsNullOrWhiteSpace(symbol))
            {
                throw new ArgumentException("An instrument needs an exchange and a symbol.");
            }

            if (tickSize <= 0 || pointValue <= 0)
            {
                throw new ArgumentException("Tick size and point value must be positive.");
            }

            lock (Sync)
            {
                Instruments[InstrumentKey(exchange, symbol)] = new SimInstrument
                {
                    Exchange = exchange.Trim(),
                    Symbol = symbol.Trim(),
                    Description = description ?? symbol.Trim(),
                    ProductCode = productCode ?? string.Empty,
                    Expiration = expiration ?? string.Empty,
                    TickSize = tickSize,
                    PointValue = pointValue,
                    TradingExchange = string.IsNullOrWhiteSpace(tradingExchange) ? exchange.Trim() : tradingExchange.Trim(),
                    TradingSymbol = string.IsNullOrWhiteSpace(tradingSymbol) ? symbol.Trim() : tradingSymbol.Trim()
                };
            }
        }

        public static void AddAccount(
            string fcmId,
            string ibId,
            string accountId,
            string accountName = null,
            double startingBalance = 50000,
            double? autoLiquidateThreshold = null)
        {
            if (string.IsNullOrWhiteSpace(accountId))
            {
                throw new ArgumentException("An account needs an account id.", nameof(accountId));
            }

            lock (Sync)
            {
                Accounts.Add(new SimAccount
                {
                    FcmId = fcmId ?? string.Empty,
                    IbId = ibId ?? string.Empty,
                    AccountId = accountId.Trim(),
                    AccountName = accountName ?? accountId.Trim(),
                    StartingBalance = startingBalance,
                    AutoLiquidateThreshold = autoLiquidateThreshold
                });
            }
        }

        public static void SetAutoLiquidateThreshold(string accountId, double threshold)
        {
            lock (Sync)
            {
                SimAccount account = FindAccount(accountId)
                    ?? throw new ArgumentException($"Unknown account '{accountId}'.", nameof(accountId));
                account.AutoLiquidateThreshold = threshold;
                SendAutoLiquidate(account);
            }
        }

        /// <summary>
        /// Appends a trade of an added instrument. bid/ask default to one tick either side of the
        /// trade price; the book holds BookLevels levels a tick apart, each of the trade's size.
        /// </summary>
        public static void AddTrade(string exchange, string symbol, double price, long size, DateTime timeUtc, double? bid = null, double? ask = null)
        {
            if (double.IsNaN(price) || double.IsInfinity(price) || price <= 0)
            {
                throw new ArgumentException("A trade needs a positive price.", nameof(price));
            }

            lock (Sync)
            {
                if (!Instruments.TryGetValue(InstrumentKey(exchange, symbol), out SimInstrument instrument))
                {
                    throw new ArgumentException($"Unknown instrument {exchange}:{symbol}; call AddInstrument first.");
                }

                SimTrade trade = new SimTrade
                {
                    Price = price,
                    Size = Math.Max(1, size),
                    TimeUtc = ToUtc(timeUtc),
                    Bid = bid ?? price - instrument.TickSize,
                    Ask = ask ?? price + instrument.TickSize
                };
                instrument.Trades.Add(trade);
                instrument.LastTrade = trade;

                HashSet<SimPosition> alreadySent = MatchWorkingOrders(instrument, trade);
                RemarkPositions(instrument, alreadySent);
                PublishTrade(instrument, trade);
            }
        }

        /// <summary>
        /// Every engine gets a ForcedLogout alert on each of its logged-in connections and is
        /// logged out.
        /// </summary>
        public static void ForceLogout(string message)
        {
            lock (Sync)
            {
                foreach (REngine engine in Engines.ToList())
                {
                    engine.ForceLogout(message);
                }
            }
        }

        /// <summary>
        /// Every engine logged in on connectionId gets a ConnectionBroken alert and loses that
        /// connection. With reconnect, ConnectionOpened and LoginComplete follow shortly after and
        /// the connection (with its subscriptions) is back.
        /// </summary>
        public static void BreakConnection(ConnectionId connectionId, string message, bool reconnect = false)
        {
            lock (Sync)
            {
                foreach (REngine engine in Engines.ToList())
                {
                    engine.BreakConnection(connectionId, message, reconnect);
                }
            }
        }

        /// <summary>
        /// Sends an alert with no state change (e.g. QuietHeartbeat with "... has been quiet for 150
        /// seconds") to every engine logged in on connectionId.
        /// </summary>
        public static void SendAlert(ConnectionId connectionId, AlertType alertType, string message)
        {
            lock (Sync)
            {
                foreach (REngine engine in Engines.ToList())
                {
                    engine.SendAlert(connectionId, alertType, message);
                }
            }
        }

        // ----- engine registry and lookups (callers hold Sync) -----

        internal static void Register(REngine engine)
        {
            lock (Sync)
            {
                Engines.Add(engine);
            }
        }

        internal static void Unregister(REngine engine)
        {
            lock (Sync)
            {
                Engines.Remove(engine);
            }
        }

        internal static bool CredentialsMatch(string user, string password)
        {
            if (_user == null)
            {
                return true;
            }

            return string.Equals(_user, user?.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(_password ?? string.Empty, password ?? string.Empty, StringComparison.Ordinal);
        }

        internal static List<AgreementInfo> ListAgreements(bool accepted)
        {
            return Agreements
                .Where(agreement => string.Equals(agreement.Status, "active", StringComparison.OrdinalIgnoreCase) != accepted)
                .Select(agreement => new AgreementInfo { Mandatory = agreement.Mandatory, Status = agreement.Status })
                .ToList();
        }

        internal static List<AccountInfo> ListAccounts()
        {
            return Accounts.Select(account => account.ToAccountInfo()).ToList();
        }

        internal static List<TradeRouteInfo> ListTradeRoutes()
        {
            List<string> exchanges = ListExchanges();
            return Accounts
                .SelectMany(account => exchanges.Select(exchange => new TradeRouteInfo
                {
                    FcmId = account.FcmId,
                    IbId = account.IbId,
                    Exchange = exchange,
                    TradeRoute = "SIM",
                    Status = Constants.TRADE_ROUTE_STATUS_UP
                }))
                .GroupBy(route => route.FcmId + "|" + route.IbId + "|" + route.Exchange, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        internal static List<string> ListExchanges()
        {
            return Instruments.Values
                .Select(instrument => instrument.Exchange)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(exchange => exchange, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        internal static SimInstrument FindInstrument(string exchange, string symbol)
        {
            Instruments.TryGetValue(InstrumentKey(exchange, symbol), out SimInstrument instrument);
            return instrument;
        }

        internal static RefDataInfo GetRefData(string exchange, string symbol, object context)
        {
            SimInstrument instrument = FindInstrument(exchange, symbol);
            if (instrument == null)
            {
                return new RefDataInfo { RpCode = NoDataRpCode, Context = context, Exchange = exchange, Symbol = symbol };
            }

            RefDataInfo info = instrument.ToRefData();
            info.Context = context;
            return info;
        }

        internal static List<RefDataInfo> Search(string exchange, IEnumerable<SearchTerm> terms)
        {
            List<SearchTerm> conditions = terms?.Where(term => term != null).ToList() ?? new List<SearchTerm>();
            return Instruments.Values
                .Where(instrument => string.IsNullOrWhiteSpace(exchange)
                    || string.Equals(instrument.Exchange, exchange.Trim(), StringComparison.OrdinalIgnoreCase))
                .Where(instrument => conditions.All(term => Matches(instrument, term)))
                .OrderBy(instrument => instrument.Symbol, StringComparer.OrdinalIgnoreCase)
                .Select(instrument => instrument.ToRefData())
                .ToList();
        }

        private static bool Matches(SimInstrument instrument, SearchTerm term)
        {
            string value = term.Field switch
            {
                SearchField.SYMBOL => instrument.Symbol,
                SearchField.PRODUCT_CODE => instrument.ProductCode,
                SearchField.EXPIRATION_DATE => instrument.Expiration,
                _ => string.Empty
            } ?? string.Empty;
            string wanted = term.Term ?? string.Empty;
            StringComparison comparison = term.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            return term.Operator switch
            {
                SearchOperator.EQUALS => string.Equals(value, wanted, comparison),
                SearchOperator.CONTAINS => value.Contains(wanted, comparison),
                SearchOperator.STARTS_WITH => value.StartsWith(wanted, comparison),
                _ => false
            };
        }

        internal static SimAccount FindAccount(AccountInfo account)
        {
            if (account == null || string.IsNullOrWhiteSpace(account.AccountId))
            {
                return null;
            }

            return Accounts.FirstOrDefault(candidate =>
                string.Equals(candidate.AccountId, account.AccountId.Trim(), StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(account.FcmId) || string.Equals(candidate.FcmId, account.FcmId.Trim(), StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrWhiteSpace(account.IbId) || string.Equals(candidate.IbId, account.IbId.Trim(), StringComparison.OrdinalIgnoreCase)));
        }

        private static SimAccount FindAccount(string accountId)
        {
            return Accounts.FirstOrDefault(candidate =>
                string.Equals(candidate.AccountId, accountId?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // ----- market data -----

        /// <summary>
        /// Trades of an instrument in time order, optionally limited to [fromUtc, toUtc].
        /// </summary>
        internal static List<SimTrade> TradesBetween(SimInstrument instrument, DateTime fromUtc, DateTime toUtc)
        {
            return instrument.Trades
                .Where(trade => trade.TimeUtc >= fromUtc && trade.TimeUtc <= toUtc)
                .OrderBy(trade => trade.TimeUtc)
                .ToList();
        }

        private static void PublishTrade(SimInstrument instrument, SimTrade trade)
        {
            foreach (REngine engine in Engines)
            {
                engine.PublishTrade(instrument, trade);
            }
        }

        /// <summary>
        /// The synthetic book around a trade: BookLevels levels per side, a tick apart, starting at
        /// the trade's bid and ask.
        /// </summary>
        internal static (SortedDictionary<double, int> Bids, SortedDictionary<double, int> Asks) BuildBook(SimInstrument instrument, SimTrade trade)
        {
            SortedDictionary<double, int> bids = new(Comparer<double>.Create((left, right) => right.CompareTo(left)));
            SortedDictionary<double, int> asks = new();
            if (trade == null)
            {
                return (bids, asks);
            }

            int size = (int)Math.Min(int.MaxValue, Math.Max(1, trade.Size));
            for (int level = 0; level < BookLevels; level++)
            {
                double bidPrice = RoundPrice(trade.Bid - level * instrument.TickSize, instrument.TickSize);
                double askPrice = RoundPrice(trade.Ask + level * instrument.TickSize, instrument.TickSize);
                if (bidPrice > 0)
                {
                    bids[bidPrice] = size;
                }
                asks[askPrice] = size;
            }

            return (bids, asks);
        }

        internal static double RoundPrice(double price, double tickSize)
        {
            if (tickSize <= 0)
            {
                return price;
            }

            return Math.Round(Math.Round(price / tickSize) * tickSize, 10);
        }

        // ----- time helpers -----

        internal static DateTime ToUtc(DateTime time)
        {
            return time.Kind switch
            {
                DateTimeKind.Utc => time,
                DateTimeKind.Local => time.ToUniversalTime(),
                _ => DateTime.SpecifyKind(time, DateTimeKind.Utc)
            };
        }

        internal static int ToSsboe(DateTime utc)
        {
            return (int)Math.Floor((ToUtc(utc) - DateTime.UnixEpoch).TotalSeconds);
        }

        internal static int ToUsecs(DateTime utc)
        {
            long ticks = (ToUtc(utc) - DateTime.UnixEpoch).Ticks % TimeSpan.TicksPerSecond;
            return (int)(ticks / 10);
        }

        internal static DateTime FromSsboe(int ssboe, int usecs)
        {
            return DateTime.UnixEpoch.AddSeconds(ssboe).AddTicks(usecs * 10L);
        }

        internal static bool TryParseCcyymmdd(string value, out DateTime date)
        {
            return DateTime.TryParseExact(
                value?.Trim(),
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out date);
        }

        internal static string InstrumentKey(string exchange, string symbol)
        {
            return (exchange ?? string.Empty).Trim().ToUpperInvariant() + ":" + (symbol ?? string.Empty).Trim().ToUpperInvariant();
        }

        internal static void Log(string message)
        {
            Trace.WriteLine("[rapiplus stand-in] " + message);
        }
    }

    internal sealed class SimInstrument
    {
        public string Exchange { get; init; }
        public string Symbol { get; init; }
        public string Description { get; init; }
        public string ProductCode { get; init; }
        public string Expiration { get; init; }
        public double TickSize { get; init; }
        public double PointValue { get; init; }
        public string TradingExchange { get; init; }
        public string TradingSymbol { get; init; }
        public List<SimTrade> Trades { get; } = new();
        public SimTrade LastTrade { get; set; }

        public RefDataInfo ToRefData()
        {
            return new RefDataInfo
            {
                RpCode = 0,
                Exchange = Exchange,
                Symbol = Symbol,
                Description = Description,
                ProductCode = ProductCode,
                Expiration = Expiration,
                TradingExchange = TradingExchange,
                TradingSymbol = TradingSymbol
            };
        }
    }

    internal sealed class SimTrade
    {
        public double Price { get; init; }
        public long Size { get; init; }
        public DateTime TimeUtc { get; init; }
        public double Bid { get; init; }
        public double Ask { get; init; }
    }

    internal sealed class SimAccount
    {
        public string FcmId { get; init; }
        public string IbId { get; init; }
        public string AccountId { get; init; }
        public string AccountName { get; init; }
        public double StartingBalance { get; init; }
        public double? AutoLiquidateThreshold { get; set; }
        public Dictionary<string, SimPosition> Positions { get; } = new(StringComparer.OrdinalIgnoreCase);

        public string Key => AccountId.ToUpperInvariant();

        public AccountInfo ToAccountInfo()
        {
            AccountInfo info = new AccountInfo
            {
                FcmId = FcmId,
                IbId = IbId,
                AccountId = AccountId,
                AccountName = AccountName,
                RmsInfo = new RmsInfo()
            };
            info.AutoLiquidateInfo = RithmicSimulation.BuildAutoLiquidateInfo(this, info);
            return info;
        }
    }

    internal sealed class SimPosition
    {
        public SimInstrument Instrument { get; init; }
        public long Quantity { get; set; }
        public double AveragePrice { get; set; }
        public double Realized { get; set; }
    }
}
