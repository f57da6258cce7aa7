using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting
{
    /// <summary>
    /// Defines a part or an entire collateral state.
    /// </summary>
    [ProtoContract]
    public class CollateralStatus
    {
        /// <summary>
        /// List of subscription numbers, which use this collateral status.
        /// </summary>
        [ProtoMember(1)]
        public List<uint> SubscriptionIds { get; set; } = new List<uint>();

        /// <summary>
        /// Flag showing whether this message is a part of a trade snapshot.
        /// </summary>
        [ProtoMember(2)]
        public bool IsSnapshot { get; set; }

        /// <summary>
        /// Id of the account whose collateral is published.
        /// </summary>
        [ProtoMember(3, IsRequired = true)]
        public int account_id { get; set; }

        /// <summary>
        /// 3-letter currency.
        /// </summary>
        [ProtoMember(4, IsRequired = true)]
        public string Currency { get; set; } = string.Empty;

        /// <summary>
        /// The margin for positions and open orders.
        /// </summary>
        [ProtoMember(5, IsRequired = true)]
        public double TotalMargin { get; set; }

        /// <summary>
        /// The margin for positions only.
        /// </summary>
        [ProtoMember(11)]
        public double PositionMargin { get; set; }

        /// <summary>
        /// The margin available for new positions.
        /// </summary>
        [ProtoMember(6, IsRequired = true)]
        public double PurchasingPower { get; set; }

        /// <summary>
        /// Original trader equity.
        /// </summary>
        [ProtoMember(7)]
        public double Ote { get; set; }

        /// <summary>
        /// Mark to the market profit/loss.
        /// </summary>
        [ProtoMember(8)]
        public double Mvo { get; set; }

        /// <summary>
        /// Current trader equity.
        /// </summary>
        [ProtoMember(10)]
        public double Mvf { get; set; }

        /// <summary>
        /// Margin credit.
        /// </summary>
        [ProtoMember(9)]
        public double MarginCredit { get; set; }

        /// <summary>
        /// Timestamp when status was updated (UTC).
        /// </summary>
        [ProtoMember(12, DataFormat = DataFormat.WellKnown)]
        public DateTime? StatusUtcTimestamp { get; set; }
    }
}
