/*
 * Describes a protobuf-net request that changes an existing order, found by OrderId and AccountId,
 * under a new client id that replaces OrigClOrderId. Most values come in two generations: an
 * obsolete form under a low tag (long times, uint quantities) and a newer form under a higher tag
 * (Timestamp-encoded DateTime, decimal quantities). Nothing in the class keeps the two forms of a
 * value in step.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class ModifyOrder
    {
        [global::ProtoBuf.ProtoMember(1)]
        public string OrderId{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public int AccountId{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public string OrigClOrderId{ get; set;}

        [global::ProtoBuf.ProtoMember(4)]
        public string ClOrderId{ get; set;}

        [System.Obsolete("Note: use when_utc_timestamp field instead.")]
        [global::ProtoBuf.ProtoMember(5)]
        public long WhenUtcTime{ get; set;}

        /// <summary>
        /// Tag 18 sits between tags 5 and 6. Protobuf-net identifies a member by its number, not
        /// its declaration order, so a tag must never be reused or renumbered.
        /// </summary>
        [global::ProtoBuf.ProtoMember(18, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime WhenUtcTimestamp{ get; set;}

        [System.Obsolete("Note: use Qty field instead.")]
        [global::ProtoBuf.ProtoMember(6)]
        public uint Uint32Qty{ get; set;}

        [System.Obsolete("Note: use VisibleQty field instead.")]
        [global::ProtoBuf.ProtoMember(7)]
        public uint Uint32VisibleQty{ get; set;}

        [System.Obsolete("Note: use MinVisibleQty field instead.")]
        [global::ProtoBuf.ProtoMember(8)]
        public uint Uint32MinVisibleQty{ get; set;}

        /// <summary>
        /// This is System.Decimal, which protobuf-net encodes with its own decimal handling, not
        /// the Shared.Decimal message that Order uses for its quantities.
        /// </summary>
        [global::ProtoBuf.ProtoMember(23)]
        public decimal Qty{ get; set;}

        [global::ProtoBuf.ProtoMember(24)]
        public decimal VisibleQty{ get; set;}

        [global::ProtoBuf.ProtoMember(25)]
        public decimal MinVisibleQty{ get; set;}

        /// <summary>
        /// Limit and stop prices are integers here, while CrossOrderParameters and LegAllocation
        /// carry a double Price.
        /// </summary>
        [global::ProtoBuf.ProtoMember(9)]
        public long ScaledLimitPrice{ get; set;}

        [global::ProtoBuf.ProtoMember(10)]
        public long ScaledStopPrice{ get; set;}

        [System.Obsolete("Note: use ActivationUtcTimestamp field instead.")]
        [global::ProtoBuf.ProtoMember(11)]
        public long ActivationUtcTime{ get; set;}

        /// <summary>
        /// A null ActivationUtcTimestamp is not written at all. That is separate from setting
        /// RemoveActivationTime, which is its own bool field.
        /// </summary>
        [global::ProtoBuf.ProtoMember(19, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime? ActivationUtcTimestamp{ get; set;}

        [global::ProtoBuf.ProtoMember(12)]
        public bool RemoveActivationTime{ get; set;}

        [System.Obsolete("Note: use SuspensionUtcTimestamp field instead.")]
        [global::ProtoBuf.ProtoMember(13)]
        public int SuspensionUtcTime{ get; set;}

        [global::ProtoBuf.ProtoMember(20, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime? SuspensionUtcTimestamp{ get; set;}

        [global::ProtoBuf.ProtoMember(14)]
        public bool RemoveSuspensionUtcTime{ get; set;}

        /// <summary>
        /// A plain uint here, while Order has a member of the same name typed with the Duration
        /// enum, so mapping between the two needs a cast.
        /// </summary>
        [global::ProtoBuf.ProtoMember(15)]
        public uint Duration{ get; set;}

        [global::ProtoBuf.ProtoMember(16)]
        public long GoodThruDate{ get; set;}

        [System.Obsolete("Note: use GoodThruUtcTimestamp field instead.")]
        [global::ProtoBuf.ProtoMember(17)]
        public long GoodThruUtcTime{ get; set;}

        [global::ProtoBuf.ProtoMember(21, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime? GoodThruUtcTimestamp{ get; set;}

        [System.Obsolete("This operation is no longer supported.")]
        [global::ProtoBuf.ProtoMember(22)]
        public uint ObsoleteDiscretionaryOffset{ get; set;}

        /// <summary>
        /// Null on a new instance, because no list is allocated.
        /// </summary>
        [global::ProtoBuf.ProtoMember(26)]
        public List<NamedValue> ExtraAttributes{ get; set;}

        [global::ProtoBuf.ProtoMember(27)]
        public string ExecutionSourceCode{ get; set;}
    }
}
