using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;
using Decimal = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting
{
    /// <summary>
    /// Defines a part or an entire account summary state.
    /// </summary>
    [ProtoContract]
    public class AccountSummaryStatus
    {
        /// <summary>
        /// List of subscription numbers, which use this account summary.
        /// </summary>
        [ProtoMember(1)]
        public List<uint> SubscriptionIds { get; set; } = new List<uint>();

        /// <summary>
        /// Flag showing whether this message is a part of a trade snapshot.
        /// </summary>
        [ProtoMember(2)]
        public bool IsSnapshot { get; set; }

        /// <summary>
        /// Id of the account whose summary is published.
        /// </summary>
        [ProtoMember(3)]
        public int AccountId { get; set; }

        /// <summary>
        /// 3-letter currency.
        /// </summary>
        [ProtoMember(4)]
        public string Currency { get; set; } = string.Empty;

        /// <summary>
        /// List of cleared fields.
        /// </summary>
        [ProtoMember(5)]
        public List<uint> ClearedFields { get; set; } = new List<uint>();

        /// <summary>
        /// The total margin.
        /// </summary>
        [ProtoMember(6)]
        public double TotalMargin { get; set; }

        /// <summary>
        /// The position margin.
        /// </summary>
        [ProtoMember(7)]
        public double PositionMargin { get; set; }

        /// <summary>
        /// The margin available for new positions.
        /// </summary>
        [ProtoMember(8)]
        public double PurchasingPower { get; set; }

        /// <summary>
        /// Original trader equity.
        /// </summary>
        [ProtoMember(9)]
        public double Ote { get; set; }

        /// <summary>
        /// Mark to the market profit/loss.
        /// </summary>
        [ProtoMember(10)]
        public double Mvo { get; set; }

        /// <summary>
        /// Current trader equity.
        /// </summary>
        [ProtoMember(11)]
        public double Mvf { get; set; }
        
        /// <summary>
        /// Margin credit.
        /// </summary>
        [ProtoMember(12)]
        public double MarginCredit { get; set; }
        
        /// <summary>
        /// Cash excess.
        /// </summary>
        [ProtoMember(13)]
        public double CashExcess { get; set; }

        /// <summary>
        /// Yesterday collateral.
        /// </summary>
        [ProtoMember(14)]
        public double YesterdayCollateral { get; set; }

        /// <summary>
        /// Current balance.
        /// </summary>
        [ProtoMember(15)]
        public double CurrentBalance { get; set; }

        /// <summary>
        /// Profit/Loss. 
        /// Equals Mvo at start of day. 
        /// During day, it is the sum of closed P/L.
        /// </summary>
        /// <remarks>
        /// ProfitLoss = YesterdayOte - YesterdayCollateral + closed_P/L
        /// </remarks>
        [ProtoMember(16)]
        public double ProfitLoss { get; set; }

        /// <summary>
        /// Open P/L.
        /// Value is 0 at the start of day.
        /// </summary>
        [ProtoMember(17)]
        public double UnrealizedProfitLoss { get; set; }

        /// <summary>
        /// Yesterday end balance.
        /// </summary>
        [ProtoMember(18)]
        public double YesterdayBalance { get; set; }

        /// <summary>
        /// Number of filled buy/sell (today only).
        /// </summary>
        [ProtoMember(19)]
        public Decimal TotalFilledQty { get; set; } = new Decimal();

        /// <summary>
        /// Number of filled buy/sell orders (today only).
        /// </summary>
        [ProtoMember(20)]
        public uint TotalFilledOrders { get; set; }

        /// <summary>
        /// Number of current long positions.
        /// </summary>
        [ProtoMember(21)]
        public Decimal LongOpenPositionsQty { get; set; } = new Decimal();

        /// <summary>
        /// Number of current short positions.
        /// </summary>
        [ProtoMember(22)]
        public Decimal ShortOpenPositionsQty { get; set; } = new Decimal();

        /// <summary>
        /// Minimum days till position contracts expire.
        /// </summary>
        [ProtoMember(23)]
        public uint MinDaysTillPositionContractExpiration { get; set; }
        
        /// <summary>
        /// Yesterday OTE.
        /// </summary>
        [ProtoMember(24)]
        public double YesterdayOte { get; set; }

        /// <summary>
        /// Yesterday MVO.
        /// </summary>
        [ProtoMember(25)]
        public double YesterdayMvo { get; set; }
        
        /// <summary>
        /// Net change % = (MVF - YestOTE) / YestOTE * 100.
        /// </summary>
        /// <remarks>
        /// 0 if the account created today (YestOTE = 0).
        /// </remarks>
        [ProtoMember(26)]
        public double NetChangePc { get; set; }
    }
}
