using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;
using Decimal = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting
{
    /// <summary>
    /// Defines a subset of fills, which are matched with some sale.
    /// </summary>
    [ProtoContract]
    public class MatchedTrade
    {
        /// <summary>
        /// 0 indicates that the PS group is cancelled.
        /// </summary>
        [Obsolete("Note: use qty field instead.")]
        [ProtoMember(1)]
        public uint Uint32Qty { get; set; }

        /// <summary>
        /// If the field is 0, PS group is cancelled.
        /// Both zero and non-zero values are supported for now.
        /// </summary>
        [ProtoMember(12)]
        public Decimal Qty { get; set; } = new Decimal();

        /// <summary>
        /// Flag showing whether this is a sale or a buy.
        /// </summary>
        [ProtoMember(2)]
        public bool IsShort { get; set; }

        /// <summary>
        /// Fill price. 
        /// Note: it may be set for PS group (only for open positions).
        /// </summary>
        [ProtoMember(3)]
        public double Price { get; set; }

        /// <summary>
        /// Trade date as a raw integer; the unit and epoch are set by the wire contract, not by
        /// this class, so keep the long type and tag 4 unchanged.
        /// </summary>
        [ProtoMember(4)]
        public long TradeDate { get; set; }

        /// <summary>
        /// Statement date, carried like TradeDate as a raw long under tag 5.
        /// </summary>
        [ProtoMember(5)]
        public long StatementDate { get; set; }

        /// <summary>
        /// Note: use trade_utc_timestamp field instead.
        /// </summary>
        [Obsolete("Note: use trade_utc_timestamp field instead.")]
        [ProtoMember(6)]
        public long TradeUtcTime { get; set; }

        /// <summary>
        /// Replaces the obsolete TradeUtcTime (tag 6). WellKnown makes protobuf-net write a
        /// google.protobuf.Timestamp; null leaves the field off the wire. Tags 6 and 8 must both
        /// stay reserved for this meaning.
        /// </summary>
        [ProtoMember(8, DataFormat = DataFormat.WellKnown)]
        public DateTime? TradeUtcTimestamp { get; set; }

        /// <summary>
        /// Tag 7 comes before tag 8 above; protobuf matches fields by number, so declaration order
        /// here has no effect on the wire.
        /// </summary>
        [ProtoMember(7)]
        public bool IsAggregated { get; set; }

        /// <summary>
        /// A flag showing that differences between PandL2 mode and PandL mode
        /// (i.e. starting balance) were applied.
        /// </summary>
        [ProtoMember(9)]
        public bool IsYesterday { get; set; }

        /// <summary>
        /// Tag 10 is independent of IsShort at tag 2; changing either number breaks decoding of
        /// existing messages.
        /// </summary>
        [ProtoMember(10)]
        public bool IsClose { get; set; }

        /// <summary>
        /// Position speculation type setting for the fill. 
        /// Possible options: 
        ///     1 - SPECULATIVE
        ///     2 - HEDGE
        /// </summary>
        /// <remarks>
        /// To save internal position speculation type use +Brokerage_BigBrother Trade Routing feature:
        /// POST_POSITION_SPECULATION_TYPE.spec_type.<speculation_type> = 1,
        /// where <speculation_type> is "SPECULATIVE" or "HEDGE"
        /// </remarks>
        [ProtoMember(11)]
        public uint SpeculationType { get; set; }
    }
}
