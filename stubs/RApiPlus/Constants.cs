// Stand-in for Rithmic R|API+ (com.omnesys.rapi): string constants and enums used by the GalteVan
// Rithmic client. Written from the client's calls; the values are this stand-in's own and only need
// to agree with the in-process simulation (RithmicSimulation).

namespace com.omnesys.rapi
{
    /// <summary>
    /// Order, bracket, trade-route and environment constants. Order fields carry these as strings,
    /// and every report echoes them back unchanged.
    /// </summary>
    public static class Constants
    {
        public const string DEFAULT_ENVIRONMENT_KEY = "default";

        public const string BUY_SELL_TYPE_BUY = "BUY";
        public const string BUY_SELL_TYPE_SELL = "SELL";
        public const string BUY_SELL_TYPE_SELL_SHORT = "SELL SHORT";

        public const string ORDER_TYPE_MARKET = "MKT";
        public const string ORDER_TYPE_LIMIT = "LMT";
        public const string ORDER_TYPE_STOP_MARKET = "STP MKT";
        public const string ORDER_TYPE_STOP_LIMIT = "STP LMT";
        public const string ORDER_TYPE_MKT_IF_TOUCHED = "MIT";
        public const string ORDER_TYPE_LMT_IF_TOUCHED = "LIT";

        public const string ORDER_DURATION_DAY = "DAY";
        public const string ORDER_DURATION_GTC = "GTC";
        public const string ORDER_DURATION_FOK = "FOK";
        public const string ORDER_DURATION_IOC = "IOC";

        public const string ORDER_ENTRY_TYPE_MANUAL = "Manual";

        public const string BRACKET_TYPE_TARGET_AND_STOP = "TARGET AND STOP";
        public const string BRACKET_TYPE_TARGET_ONLY = "TARGET ONLY";
        public const string BRACKET_TYPE_STOP_ONLY = "STOP ONLY";

        /// <summary>
        /// Operation type for a target-and-stop bracket: a fill on one side cancels (or reduces)
        /// the legs of the other side.
        /// </summary>
        public const string ORDER_OPERATION_TYPE_FCA = "FCA";

        public const string TRADE_ROUTE_STATUS_UP = "UP";
    }

    /// <summary>
    /// Which plant an alert is about.
    /// </summary>
    public enum ConnectionId
    {
        Repository,
        MarketData,
        TradingSystem,
        History,
        PnL
    }

    /// <summary>
    /// The kinds of connection alert the simulation raises.
    /// </summary>
    public enum AlertType
    {
        ConnectionOpened,
        ConnectionClosed,
        ConnectionBroken,
        LoginComplete,
        LoginFailed,
        ForcedLogout,
        QuietHeartbeat
    }

    /// <summary>
    /// Bar kinds. Each kind has two names (the XXX_BAR form used for replay requests and the
    /// BarTypeXxx form used for live subscriptions and in BarInfo); both names share one value.
    /// </summary>
    public enum BarType
    {
        BarTypeTick = 1,
        BarTypeVolume = 2,
        BarTypeSecond = 3,
        BarTypeMinute = 4,
        BarTypeDaily = 5,
        BarTypeWeekly = 6,

        TICK_BAR = BarTypeTick,
        VOLUME_BAR = BarTypeVolume,
        SECOND_BAR = BarTypeSecond,
        MINUTE_BAR = BarTypeMinute,
        DAILY_BAR = BarTypeDaily,
        WEEKLY_BAR = BarTypeWeekly
    }

    /// <summary>
    /// What a market-data subscription (REngine.subscribe) delivers. Prints: TradePrint per trade.
    /// Best: BestBidAskQuote. Quotes: BidQuote/AskQuote per changed book level followed by EndQuote.
    /// </summary>
    [Flags]
    public enum SubscriptionFlags
    {
        SubscriptionFlagsNone = 0,
        Prints = 1,
        Quotes = 2,
        Best = 4,
        All = Prints | Quotes | Best
    }

    /// <summary>
    /// How a BidQuote/AskQuote level is to be applied. The simulation sends every level as Solo:
    /// the level at Price is replaced by Size (Size 0 removes it).
    /// </summary>
    public enum UpdateType
    {
        Undefined = 0,
        Solo = 1
    }

    public enum SearchField
    {
        SYMBOL,
        PRODUCT_CODE,
        EXPIRATION_DATE
    }

    public enum SearchOperator
    {
        EQUALS,
        CONTAINS,
        STARTS_WITH
    }
}
