// Stand-in for Rithmic R|API+ (com.omnesys.rapi): the info, report and replay objects that the
// callbacks carry. Written from the fields the GalteVan Rithmic client reads; the simulation
// (RithmicSimulation) fills them in.

using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace com.omnesys.rapi
{
    /// <summary>
    /// A connection event on one plant (login complete or failed, broken link, forced logout ...).
    /// </summary>
    public class AlertInfo
    {
        public AlertType AlertType { get; set; }
        public ConnectionId ConnectionId { get; set; }
        public string Message { get; set; }

        public void Dump(StringBuilder sb) => InfoDumper.Dump(this, sb);
    }

    public class AgreementInfo
    {
        public bool Mandatory { get; set; }
        /// <summary>
        /// "active" marks an agreement the user has not accepted yet; "accepted" one already signed.
        /// </summary>
        public string Status { get; set; }
    }

    public class AgreementListInfo
    {
        public List<AgreementInfo> Agreements { get; set; } = new();

        public void Dump(StringBuilder sb) => InfoDumper.Dump(this, sb);
    }

    /// <summary>
    /// Risk-management details of an account. The simulation sends one per account and the client
    /// only tests it for presence.
    /// </summary>
    public class RmsInfo
    {
    }

    public class AccountInfo
    {
        public string FcmId { get; set; }
        public string IbId { get; set; }
        public string AccountId { get; set; }
        public string AccountName { get; set; }
        public AutoLiquidateInfo AutoLiquidateInfo { get; set; }
        public RmsInfo RmsInfo { get; set; }

        public override string ToString() => $"{FcmId}/{IbId}/{AccountId}";
    }

    public class AccountListInfo
    {
        public List<AccountInfo> Accounts { get; set; } = new();

        public void Dump(StringBuilder sb) => InfoDumper.Dump(this, sb);
    }

    public class AutoLiquidateInfo
    {
        public AccountInfo Account { get; set; }
        public Ignorable<double> AutoLiquidateThresholdCurrentValue { get; set; }
        public Ignorable<int> AutoLiquidateThresholdCurrentValueSsboe { get; set; }

        public void Dump(StringBuilder sb) => InfoDumper.Dump(this, sb);
    }

    public class TradeRouteInfo
    {
        public string FcmId { get; set; }
        public string IbId { get; set; }
        public string Exchange { get; set; }
        public string TradeRoute { get; set; }
        public string Status { get; set; }
    }

    public class TradeRouteListInfo
    {
        public int RpCode { get; set; }
        public List<TradeRouteInfo> TradeRoutes { get; set; } = new();
    }

    /// <summary>
    /// Reference data of one instrument. For a continuous-contract alias (e.g. "ES") the
    /// TradingExchange/TradingSymbol name the contract it currently maps to.
    /// </summary>
    public class RefDataInfo
    {
        public int RpCode { get; set; }
        public object Context { get; set; }
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public string Description { get; set; }
        public string ProductCode { get; set; }
        /// <summary>
        /// Expiration date as yyyyMMdd, or empty.
        /// </summary>
        public string Expiration { get; set; }
        public string TradingExchange { get; set; }
        public string TradingSymbol { get; set; }

        public void Dump(StringBuilder sb) => InfoDumper.Dump(this, sb);
    }

    public class ExchangeListInfo
    {
        public List<string> Exchanges { get; set; } = new();
    }

    public class InstrumentSearchInfo
    {
        /// <summary>
        /// 0 when the search ran, whether or not anything matched.
        /// </summary>
        public int RpCode { get; set; }
        public List<RefDataInfo> Instruments { get; set; } = new();
    }

    /// <summary>
    /// One bid level (best bid, or a book level). Ssboe/Usecs give the time of the trade the quote
    /// was derived from.
    /// </summary>
    public class BidInfo
    {
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public double Price { get; set; }
        public int Size { get; set; }
        public int NumOrders { get; set; }
        public UpdateType UpdateType { get; set; }
        public int Ssboe { get; set; }
        public int Usecs { get; set; }
    }

    /// <summary>
    /// One ask level; see BidInfo.
    /// </summary>
    public class AskInfo
    {
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public double Price { get; set; }
        public int Size { get; set; }
        public int NumOrders { get; set; }
        public UpdateType UpdateType { get; set; }
        public int Ssboe { get; set; }
        public int Usecs { get; set; }
    }

    /// <summary>
    /// Ends a batch of BidQuote/AskQuote level updates for one instrument.
    /// </summary>
    public class EndQuoteInfo
    {
        public string Exchange { get; set; }
        public string Symbol { get; set; }
    }

    /// <summary>
    /// A full order-book image. Bids are best (highest) first, asks best (lowest) first.
    /// </summary>
    public class OrderBookInfo
    {
        public int RpCode { get; set; }
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public List<BidInfo> Bids { get; set; } = new();
        public List<AskInfo> Asks { get; set; } = new();
    }

    public class TradeInfo
    {
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public double Price { get; set; }
        public long Size { get; set; }
        public int Ssboe { get; set; }
        public int Usecs { get; set; }
    }

    /// <summary>
    /// One bar, historical (Context is the ReplayBarParams' Context) or live (Context is the
    /// BarParams' Context). Daily and weekly bars also carry SpecifiedDate as yyyyMMdd.
    /// </summary>
    public class BarInfo
    {
        public object Context { get; set; }
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public BarType Type { get; set; }
        public string SpecifiedDate { get; set; }
        public double OpenPrice { get; set; }
        public double HighPrice { get; set; }
        public double LowPrice { get; set; }
        public double ClosePrice { get; set; }
        public long Volume { get; set; }
        public int NumTrades { get; set; }
        public int StartSsboe { get; set; }
        public int StartUsecs { get; set; }
        public int EndSsboe { get; set; }
        public int EndUsecs { get; set; }
    }

    /// <summary>
    /// Ends a bar replay. RpCode 0: bars were sent; RpCode 7: no data in the requested range.
    /// </summary>
    public class BarReplayInfo
    {
        public object Context { get; set; }
        public int RpCode { get; set; }

        public void Dump(StringBuilder sb) => InfoDumper.Dump(this, sb);
    }

    /// <summary>
    /// The current state of one order. Status is "open", "trigger pending" or "complete"; a
    /// complete order carries CompletionReason "Fill", "Cancel" or "Reject".
    /// </summary>
    public class LineInfo
    {
        public object Context { get; set; }
        public AccountInfo Account { get; set; }
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public string OrderNum { get; set; }
        public string OriginalOrderNum { get; set; }
        /// <summary>
        /// Order numbers of the orders linked to this one (bracket siblings), comma separated.
        /// </summary>
        public string LinkedOrderNums { get; set; }
        public string Tag { get; set; }
        public string CurrentSequenceNumber { get; set; }
        public string InitialSequenceNumber { get; set; }
        public string ExchOrdId { get; set; }
        public string BuySellType { get; set; }
        public string OrderType { get; set; }
        public double PriceToFill { get; set; }
        public double TriggerPrice { get; set; }
        public double AvgFillPrice { get; set; }
        public int Filled { get; set; }
        public int QuantityToFill { get; set; }
        public string Status { get; set; }
        public string CompletionReason { get; set; }
        public int Ssboe { get; set; }
        public int Usecs { get; set; }
    }

    public class OrderReplayInfo
    {
        public int RpCode { get; set; }
        public object Context { get; set; }
        public List<LineInfo> Orders { get; set; } = new();
    }

    /// <summary>
    /// Common fields of the order reports. ReportType names the event ("status", "fill",
    /// "cancel", "not cancelled", "reject", "modify", "modify failed: ...").
    /// </summary>
    public class OrderReport
    {
        public object Context { get; set; }
        public string ReportType { get; set; }
        public AccountInfo Account { get; set; }
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public string OrderNum { get; set; }
        public string OriginalOrderNum { get; set; }
        public string LinkedOrderNums { get; set; }
        public string Tag { get; set; }
        public string CurrentSequenceNumber { get; set; }
        public string InitialSequenceNumber { get; set; }
        public string ExchOrdId { get; set; }
        public string BuySellType { get; set; }
        public string OrderType { get; set; }
        public double PriceToFill { get; set; }
        public double TriggerPrice { get; set; }
        public double AvgFillPrice { get; set; }
        public int TotalFilled { get; set; }
        public int TotalUnfilled { get; set; }
        /// <summary>
        /// "opening" or "closing": whether the fill (or the order) adds to or reduces the
        /// account's position.
        /// </summary>
        public string PositionDisposition { get; set; }
        public string Text { get; set; }
        public int Ssboe { get; set; }
        public int Usecs { get; set; }

        public void Dump(StringBuilder sb) => InfoDumper.Dump(this, sb);
    }

    public class OrderFillReport : OrderReport
    {
        public double FillPrice { get; set; }
        public int FillSize { get; set; }
    }

    public class OrderStatusReport : OrderReport
    {
    }

    public class OrderCancelReport : OrderReport
    {
    }

    public class OrderNotCancelledReport : OrderReport
    {
    }

    public class OrderRejectReport : OrderReport
    {
    }

    public class OrderModifyReport : OrderReport
    {
    }

    public class OrderFailureReport : OrderReport
    {
    }

    public class ExecutionReplayInfo
    {
        public int RpCode { get; set; }
        public object Context { get; set; }
        public List<OrderFillReport> Executions { get; set; } = new();
    }

    /// <summary>
    /// A PnL row. With Exchange and Symbol it is a position row, without them an account row.
    /// </summary>
    public class PnlInfo
    {
        public AccountInfo Account { get; set; }
        public string Exchange { get; set; }
        public string Symbol { get; set; }
        public Ignorable<long> Position { get; set; }
        public Ignorable<double> AvgOpenFillPrice { get; set; }
        public Ignorable<double> OpenPnl { get; set; }
        public Ignorable<double> ClosedPnl { get; set; }
        public Ignorable<double> AccountBalance { get; set; }
        public Ignorable<double> AvailableBuyingPower { get; set; }
    }

    public class PnlReplayInfo
    {
        public int RpCode { get; set; }
        public object Context { get; set; }
        public List<PnlInfo> PnlInfoList { get; set; } = new();
    }

    /// <summary>
    /// A native bracket, named by the order number of its entry (parent) order.
    /// </summary>
    public class BracketInfo
    {
        public AccountInfo Account { get; set; }
        public string OrderNum { get; set; }
    }

    public class BracketReplayInfo
    {
        public int RpCode { get; set; }
        public object Context { get; set; }
        public List<BracketInfo> Brackets { get; set; } = new();
    }

    /// <summary>
    /// Writes "Name : value" lines for the public properties of an info object, one level deep
    /// into lists, for the Dump methods.
    /// </summary>
    internal static class InfoDumper
    {
        public static void Dump(object info, StringBuilder sb)
        {
            if (info == null || sb == null)
            {
                return;
            }

            sb.Append(info.GetType().Name).AppendLine(" :");
            AppendProperties(info, sb, "  ");
        }

        private static void AppendProperties(object info, StringBuilder sb, string indent)
        {
            foreach (PropertyInfo property in info.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                object value = property.GetValue(info);
                if (value is IEnumerable items && value is not string)
                {
                    List<object> list = items.Cast<object>().ToList();
                    sb.Append(indent).Append(property.Name).Append(" : [").Append(list.Count).AppendLine("]");
                    foreach (object item in list)
                    {
                        if (item == null || IsSimple(item.GetType()))
                        {
                            sb.Append(indent).Append("  - ").AppendLine(FormatValue(item));
                        }
                        else
                        {
                            sb.Append(indent).Append("  - ").AppendLine(item.GetType().Name);
                            AppendProperties(item, sb, indent + "    ");
                        }
                    }
                    continue;
                }

                sb.Append(indent).Append(property.Name).Append(" : ").AppendLine(FormatValue(value));
            }
        }

        private static bool IsSimple(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Ignorable<>));
        }

        private static string FormatValue(object value)
        {
            return value switch
            {
                null => string.Empty,
                string text => text,
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                AccountInfo account => account.ToString(),
                _ when IsSimple(value.GetType()) => value.ToString(),
                _ => value.GetType().Name
            };
        }
    }
}
