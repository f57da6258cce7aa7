/*
 * Defines the protobuf-net order status message. It holds the subscription ids it answers, a
 * snapshot flag, the order's identifiers and state, fill progress, the Order itself, its
 * transaction statuses and various audit fields. As in Order, many values exist as an obsolete
 * low-tag field and a newer high-tag field, and nothing here converts between them. Every list is
 * null on a new instance.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class OrderStatus
    {
        /// <summary>
        /// A repeated uint tag, so one status message can carry several subscription ids.
        /// </summary>
        [global::ProtoBuf.ProtoMember(1)]
        public List<uint> SubscriptionIds{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public bool IsSnapshot{ get; set;}

        /// <summary>
        /// Fully qualified because, inside this class, the bare name OrderStatus means the
        /// enclosing class, not the shared type.
        /// </summary>
        [global::ProtoBuf.ProtoMember(3)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.OrderStatus Status{ get; set;}

        [global::ProtoBuf.ProtoMember(4)]
        public string OrderId{ get; set;}

        [global::ProtoBuf.ProtoMember(5)]
        public string ChainOrderId{ get; set;}

        [global::ProtoBuf.ProtoMember(6)]
        public string ExecOrderId{ get; set;}

        [global::ProtoBuf.ProtoMember(36)]
        public string DetailedDomOrderId{ get; set;}

        [System.Obsolete(" Note: use status_utc_timestamp field instead.")]
        [global::ProtoBuf.ProtoMember(7)]
        public long StatusUtcTime{ get; set;}

        [global::ProtoBuf.ProtoMember(24, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime? StatusUtcTimestamp{ get; set;}

        [System.Obsolete("Note: use submission_utc_timestamp field instead.")]
        [global::ProtoBuf.ProtoMember(8)]
        public long SubmissionUtcTime{ get; set;}

        [global::ProtoBuf.ProtoMember(25, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime? SubmissionUtcTimestamp{ get; set;}

        /// <summary>
        /// Obsolete with an empty message. FillQty at tag 28 holds the quantity as a
        /// Shared.Decimal, and the two are independent fields.
        /// </summary>
        [System.Obsolete("")]
        [global::ProtoBuf.ProtoMember(9)]
        public uint Uint32FillQty{ get; set;}

        [global::ProtoBuf.ProtoMember(28)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal FillQty{ get; set;}

        [global::ProtoBuf.ProtoMember(10)]
        public uint FillCnt{ get; set;}

        /// <summary>
        /// Two average fill prices travel side by side, a long under tag 11 and a double under tag
        /// 27, and each is decoded on its own.
        /// </summary>
        [global::ProtoBuf.ProtoMember(11)]
        public long ScaledAvgFillPrice{ get; set;}

        [global::ProtoBuf.ProtoMember(27)]
        public double AvgFillPriceCorrect{ get; set;}

        [System.Obsolete("")]
        [global::ProtoBuf.ProtoMember(12)]
        public long ActiveAtUtcTime{ get; set;}

        [global::ProtoBuf.ProtoMember(26, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime? ActiveAtUtcTimestamp{ get; set;}

        [System.Obsolete("")]
        [global::ProtoBuf.ProtoMember(13)]
        public uint Uint32RemainingQty{ get; set;}

        [global::ProtoBuf.ProtoMember(29)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal RemainingQty{ get; set;}

        /// <summary>
        /// This is the client Order type from this namespace, so its obsolete and required members
        /// behave as described there.
        /// </summary>
        [global::ProtoBuf.ProtoMember(14)]
        public Order Order{ get; set;}

        [global::ProtoBuf.ProtoMember(15)]
        public List<TransactionStatus> TransactionStatuses{ get; set;}

        /// <summary>
        /// Reject, cancel and fill times are nullable, so an absent tag leaves them null rather
        /// than a default DateTime.
        /// </summary>
        [global::ProtoBuf.ProtoMember(30, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime? RejectUtcTimestamp{ get; set;}

        [global::ProtoBuf.ProtoMember(31)]
        public string RejectMessage{ get; set;}

        [global::ProtoBuf.ProtoMember(32, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime? CancelUtcTimestamp{ get; set;}

        [global::ProtoBuf.ProtoMember(33, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime? FillUtcTimestamp{ get; set;}

        [System.Obsolete("")]
        [global::ProtoBuf.ProtoMember(34)]
        public bool HasFillWithModifiedQty{ get; set;}

        [System.Obsolete("")]
        [global::ProtoBuf.ProtoMember(35)]
        public bool HasFillWithModifiedPprice{ get; set;}

        [global::ProtoBuf.ProtoMember(16)]
        public string EnteredByUser{ get; set;}

        /// <summary>
        /// Statement dates are plain longs with no Timestamp encoding, unlike the DateTime members.
        /// </summary>
        [global::ProtoBuf.ProtoMember(17)]
        public long FirstStatementDate{ get; set;}

        [global::ProtoBuf.ProtoMember(18)]
        public long LastStatementDate{ get; set;}

        [global::ProtoBuf.ProtoMember(19)]
        public List<ContractMetadata> ContractMetadata{ get; set;}

        /// <summary>
        /// Unlike Order.AccountId this has no IsRequired, so a zero value is left out of the
        /// message.
        /// </summary>
        [global::ProtoBuf.ProtoMember(20)]
        public int AccountId{ get; set;}

        [global::ProtoBuf.ProtoMember(22)]
        public uint HangCount{ get; set;}

        [global::ProtoBuf.ProtoMember(37)]
        public string CrossTransactionId{ get; set;}

        [global::ProtoBuf.ProtoMember(38)]
        public List<NamedValue> ExchangeExtraAttributes{ get; set;}

        [global::ProtoBuf.ProtoMember(40)]
        public string RouteClOrderId{ get; set;}

        /// <summary>
        /// Renaming any property here leaves the binary wire format unchanged, because protobuf-net
        /// matches members by tag number, not by name.
        /// </summary>
        [global::ProtoBuf.ProtoMember(41)]
        public string MifidExecutionDecision{ get; set;}

        [global::ProtoBuf.ProtoMember(42)]
        public bool MifidExecutionDecisionIsSlgo{ get; set;}

        [global::ProtoBuf.ProtoMember(43)]
        public string MifidInvestmentDecision{ get; set;}

        [global::ProtoBuf.ProtoMember(44)]
        public bool MifidInvestmentDecisionIsAlgo{ get; set;}

        [global::ProtoBuf.ProtoMember(45)]
        public string SenderLocationId{ get; set;}

        [global::ProtoBuf.ProtoMember(46)]
        public string SenderOperatorId{ get; set;}

        [global::ProtoBuf.ProtoMember(47)]
        public string OperatorId{ get; set;}
    }
}
