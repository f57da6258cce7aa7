using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting
{
    /// <summary>
    /// Defines a subscription to trading information.
    /// To subscribe/unsubscribe to account(s) their ids must be listed in both correspondent 
    /// lists <see cref="SubscriptionScopes"/> and <see cref="PublicationType"/>.
    /// </summary>
    [ProtoContract]
    public class TradeSubscription
    {
        /// <summary>
        /// Uniquely identifies a subscription. 
        /// </summary>
        [ProtoMember(1)]
        public uint Id { get; set; }

        /// <summary>
        /// Publication types, which are requested within this subscription.
        /// </summary>
        [ProtoMember(2)]
        public List<SubscriptionScope> SubscriptionScopes { get; set; } = new List<SubscriptionScope>();

        /// <summary>
        /// List of subscriptions are mean to use as a way to subscribe to account(s) data. 
        /// Account ids must be listed in both <see cref="SubscriptionScopes"/> and <see cref="PublicationType"/> lists.
        /// </summary>
        [ProtoMember(3)]
        public PublicationType PublicationType { get; set; } = new PublicationType();

        /// <summary>
        /// Must be set to valid account id.
        /// </summary>
        [ProtoMember(4)]
        public uint AccountId { get; set; }

        /// <summary>
        /// If set it is used as a filter parameter for Sales journal; 
        /// otherwise, all Sales journal updates available from LastOrderUpdateUtcTime.LastOrderUpdateUtcTime(inclusive) to the request time are selected.
        /// Can be used only in conjunction with LastOrderUpdateUtcTime and/or SkipOrdersSnapshot fields.
        /// LastOrderUpdateUtcTime takes precedence over SalesSeriesNumber.
        /// </summary>
        [ProtoMember(5)]
        public string? SalesSeriesNumber { get; set; }

        /// <summary>
        /// Brokerage id must be set either to null or to valid brokerage id.
        /// </summary>
        [ProtoMember(6)]
        public uint BrokerageId { get; set; }

        /// <summary>
        /// Flag showing whether it is request to subscribe or not.
        /// </summary>
        [ProtoMember(7)]
        public bool Subscribe { get; set; }

        /// <summary>
        /// Use this field to limit snapshot delivery to latest order with this TIMESTAMP.
        /// </summary>
        /// <remarks>
        /// Note: use last_order_update_utc_timestamp field instead.
        /// </remarks>
        [Obsolete("Note: use last_order_update_utc_timestamp field instead.")]
        [ProtoMember(8)]
        public long LastOrderUpdateUtcTime { get; set; }

        /// <summary>
        /// Replaces the obsolete LastOrderUpdateUtcTime (tag 8) and uses tag 14, so both can
        /// coexist on the wire. Null omits the field.
        /// </summary>
        [ProtoMember(14, DataFormat = DataFormat.WellKnown)]
        public DateTime? LastOrderUpdateUtcTimestamp { get; set; }

        /// <summary>
        /// Flag showing whether to skip or not filling an order snapshot.
        /// </summary>
        [ProtoMember(9)]
        public bool SkipOrdersSnapshot { get; set; }

        /// <summary>
        /// Flag showing whether snapshot should include confirmed transactions only.
        /// </summary>
        [ProtoMember(10)]
        public bool ConfirmedPositionsOnly { get; set; } = true;

        /// <summary>
        /// Algorithm, which must be used when calculating PSGroups.
        /// </summary>
        [ProtoMember(11)]
        public MatchingAlgorithm MatchingAlgorithm { get; set; }

        /// <summary>
        /// Flag showing whether PSGroups must be formed first from intraday fills and then from historical fills. If off, algorithm forms PS groups in the order of fills.
        /// </summary>
        [ProtoMember(12)]
        public bool MatchIntradayFirst { get; set; }

        /// <summary>
        /// Algorithm of matching historical positions (with quantities) when accounts yesterday positions present. 
        /// If it is set to 0 historical (yesterday) positions are not matched at all (though intraday fills are matched to closed trades).
        /// </summary>
        [ProtoMember(13)]
        public uint HistoricalMatchingAlgorithm { get; set; }

        /// <summary>
        /// Flag showing whether cross orders must be included into orders snapshot.
        /// </summary>
        [ProtoMember(15)]
        public bool IncludeCrossOrders { get; set; } = true;

        /// <summary>
        /// Orders snapshot filter parameters.
        /// </summary>
        [ProtoMember(16)]
        public OrderSnapshotFilter? OrderSnapshotFilter { get; set; }

        /// <summary>
        /// Optional. When it is left null, no account summary parameters are sent with the
        /// subscription.
        /// </summary>
        [ProtoMember(17)]
        public AccountSummaryParameters? AccountSummaryParameters { get; set; }
    }
}
