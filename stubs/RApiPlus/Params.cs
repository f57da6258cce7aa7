// Stand-in for Rithmic R|API+ (com.omnesys.rapi): the parameter objects the GalteVan Rithmic client
// passes to REngine (engine set-up, bars, orders, modifications, brackets, instrument search).
// Written from the client's calls.

namespace com.omnesys.rapi
{
    /// <summary>
    /// Engine set-up. The addresses are kept but not used: the simulation has no network.
    /// </summary>
    public class REngineParams
    {
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public AdmCallbacks AdmCallbacks { get; set; }
        public string LogFilePath { get; set; }
        public string AdmCnnctPt { get; set; }
        public string DmnSrvrAddr { get; set; }
        public string DomainName { get; set; }
        public string LicSrvrAddr { get; set; }
        public string LocBrokAddr { get; set; }
        public string LoggerAddr { get; set; }
    }

    /// <summary>
    /// A live bar subscription. Type selects the bar kind, and the Specified* field of that kind
    /// its size. Context is echoed in every BarInfo of the subscription.
    /// </summary>
    public class BarParams
    {
        public object Context { get; set; }
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public BarType Type { get; set; }
        public int SpecifiedTicks { get; set; }
        public int SpecifiedVolume { get; set; }
        public int SpecifiedSeconds { get; set; }
        public int SpecifiedMinutes { get; set; }
        /// <summary>
        /// Kept but not applied: the simulation builds bars around the clock.
        /// </summary>
        public bool CustomSession { get; set; }
        public int OpenSsm { get; set; }
        public int CloseSsm { get; set; }
    }

    /// <summary>
    /// A historical bar request. Intraday kinds use StartSsboe/EndSsboe (seconds since the Unix
    /// epoch, UTC); daily and weekly bars use StartCcyymmdd/EndCcyymmdd (yyyyMMdd, inclusive).
    /// </summary>
    public class ReplayBarParams : BarParams
    {
        public int StartSsboe { get; set; }
        public int StartUsecs { get; set; }
        public int EndSsboe { get; set; }
        public int EndUsecs { get; set; }
        public string StartCcyymmdd { get; set; }
        public string EndCcyymmdd { get; set; }
    }

    /// <summary>
    /// A new order. OrderType is one of the Constants.ORDER_TYPE_* values; the typed subclasses
    /// set it themselves. Price is the limit price, TriggerPrice the stop price. Context is echoed
    /// in every report about the order.
    /// </summary>
    public class OrderParams
    {
        public object Context { get; set; }
        public AccountInfo Account { get; set; }
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public string BuySellType { get; set; }
        public string OrderType { get; set; }
        public string Duration { get; set; }
        public string EntryType { get; set; }
        public int Qty { get; set; }
        public double Price { get; set; }
        public double TriggerPrice { get; set; }
        public string Tag { get; set; }
        public string TradeRoute { get; set; }
        public string UserMsg { get; set; }
    }

    public class MarketOrderParams : OrderParams
    {
        public MarketOrderParams()
        {
            OrderType = Constants.ORDER_TYPE_MARKET;
        }
    }

    public class LimitOrderParams : OrderParams
    {
        public LimitOrderParams()
        {
            OrderType = Constants.ORDER_TYPE_LIMIT;
        }
    }

    public class StopMarketOrderParams : OrderParams
    {
        public StopMarketOrderParams()
        {
            OrderType = Constants.ORDER_TYPE_STOP_MARKET;
        }
    }

    public class StopLimitOrderParams : OrderParams
    {
        public StopLimitOrderParams()
        {
            OrderType = Constants.ORDER_TYPE_STOP_LIMIT;
        }
    }

    /// <summary>
    /// A change to a working order, named by OrderNum. OrderType is the order's new type; the
    /// typed subclasses set it. Qty is applied when QtyFlag is set (the typed subclasses set it);
    /// Price applies to limit types and TriggerPrice to stop types.
    /// </summary>
    public class ModifyOrderParams
    {
        public object Context { get; set; }
        public AccountInfo Account { get; set; }
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public string OrderNum { get; set; }
        public string OrderType { get; set; }
        public string Duration { get; set; }
        public string EntryType { get; set; }
        public bool QtyFlag { get; set; }
        public int Qty { get; set; }
        public double Price { get; set; }
        public double TriggerPrice { get; set; }
        public string UserMsg { get; set; }
    }

    public class ModifyLimitOrderParams : ModifyOrderParams
    {
        public ModifyLimitOrderParams()
        {
            OrderType = Constants.ORDER_TYPE_LIMIT;
            QtyFlag = true;
        }
    }

    public class ModifyStopMarketOrderParams : ModifyOrderParams
    {
        public ModifyStopMarketOrderParams()
        {
            OrderType = Constants.ORDER_TYPE_STOP_MARKET;
            QtyFlag = true;
        }
    }

    public class ModifyStopLimitOrderParams : ModifyOrderParams
    {
        public ModifyStopLimitOrderParams()
        {
            OrderType = Constants.ORDER_TYPE_STOP_LIMIT;
            QtyFlag = true;
        }
    }

    /// <summary>
    /// Exit legs attached to an entry order. Each target tier becomes a limit order Ticks ticks in
    /// profit from the entry fill, each stop tier a stop-market order Ticks ticks in loss.
    /// </summary>
    public class BracketParams
    {
        public string BracketType { get; set; }
        public string OrderOperationType { get; set; }
        public List<BracketTier> Targets { get; } = new();
        public List<BracketTier> Stops { get; } = new();
    }

    public class BracketTier
    {
        public long Qty { get; set; }
        public int Ticks { get; set; }
    }

    /// <summary>
    /// One condition of an instrument search; all the terms of a search must match.
    /// </summary>
    public class SearchTerm
    {
        public SearchTerm(SearchField field, SearchOperator searchOperator, string term, bool caseSensitive)
        {
            Field = field;
            Operator = searchOperator;
            Term = term;
            CaseSensitive = caseSensitive;
        }

        public SearchField Field { get; }
        public SearchOperator Operator { get; }
        public string Term { get; }
        public bool CaseSensitive { get; }
    }
}
