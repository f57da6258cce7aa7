/*
 * Defines the protobuf-net contract for one order: account, contract, type, duration, side,
 * prices, quantities, time windows and cross-trade details. It is carried by NewOrder and
 * CompoundOrderEntry, and it is also a member of OrderStatus. Many values exist twice, as an
 * obsolete low-tag field and a newer high-tag field, and the class never converts between them.
 * Three members are marked required and are written even at their default values.
 */
using System;
using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class Order
    {
        /// <summary>
        /// IsRequired makes protobuf-net write this tag even when AccountId is 0, so the message
        /// always carries an account value.
        /// </summary>
        [global::ProtoBuf.ProtoMember(1, IsRequired = true)]
        public int AccountId{ get; set;}

        /// <summary>
        /// Obsolete members raise compiler warnings when used. Their replacements sit under
        /// different tags, for example WhenUtcTime at tag 2 versus WhenUtcTimestamp at tag 27, and
        /// setting one leaves the other untouched.
        /// </summary>
        [System.Obsolete("Property is deprecated, please use WhenUtcTimestampFieldInstead.")]
        [global::ProtoBuf.ProtoMember(2)]
        public long WhenUtcTime{ get; set;}

        [global::ProtoBuf.ProtoMember(27, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime WhenUtcTimestamp{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public uint ContractId{ get; set;}

        [global::ProtoBuf.ProtoMember(4)]
        public string ClOrderId{ get; set;}

        /// <summary>
        /// Required like AccountId, so an enum at its zero value is still written rather than
        /// omitted.
        /// </summary>
        [global::ProtoBuf.ProtoMember(5, IsRequired = true)]
        public OrderType OrderType{ get; set;}

        [global::ProtoBuf.ProtoMember(7, IsRequired = true)]
        public Duration Duration{ get; set;}

        [global::ProtoBuf.ProtoMember(9)]
        public Side Side{ get; set;}

        [global::ProtoBuf.ProtoMember(10)]
        public long ScaledLimitPrice{ get; set;}

        [global::ProtoBuf.ProtoMember(11)]
        public long ScaledStopPrice{ get; set;}

        [System.Obsolete("Property is deprecated, please use Qty field instead.")]
        [global::ProtoBuf.ProtoMember(12)]
        public uint Uint32Qty{ get; set;}

        [System.Obsolete("Property is deprecated, please use VisibleQty field instead.")]
        [global::ProtoBuf.ProtoMember(13)]
        public uint Uint32VisibleQty{ get; set;}

        [System.Obsolete("Property is deprecated, please use MinVisibleQty field instead.")]
        [global::ProtoBuf.ProtoMember(14)]
        public uint Uint32MinVisibleQty{ get; set;}

        /// <summary>
        /// Shared.Decimal is written out in full because this code imports both System and Shared,
        /// and a bare Decimal would be ambiguous between System.Decimal and the shared type.
        /// </summary>
        [global::ProtoBuf.ProtoMember(34)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal Qty{ get; set;}

        [global::ProtoBuf.ProtoMember(35)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal VisibleQty{ get; set;}

        [global::ProtoBuf.ProtoMember(36)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal MinVisibleQty{ get; set;}

        [System.Obsolete("Property is deprecated, please use OrderRequest.is_automated to set a request source, or TransactionStatus.is_automated to read the value for an order")]
        [global::ProtoBuf.ProtoMember(15)]
        public bool IsManual{ get; set;}

        [System.Obsolete("Property is deprecated, please use OpenCloseInstruction field instead.")]
        [global::ProtoBuf.ProtoMember(16)]
        public bool IsClose{ get; set;}

        [global::ProtoBuf.ProtoMember(17)]
        public bool IsAggressive{ get; set;}

        /// <summary>
        /// This is an int, while the limit and stop prices are long, so trail offsets beyond int
        /// range cannot be stored.
        /// </summary>
        [global::ProtoBuf.ProtoMember(18)]
        public int ScaledTrailOffset{ get; set;}

        [global::ProtoBuf.ProtoMember(19)]
        public TrailingPeg TrailingPeg{ get; set;}

        [System.Obsolete("Property is deprecated, please use TriggerQty field instead.")]
        [global::ProtoBuf.ProtoMember(20)]
        public uint Uint32TriggerQty{ get; set;}

        [global::ProtoBuf.ProtoMember(37)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal TriggerQty{ get; set;}

        [System.Obsolete("Property is deprecated, please use ActivationUtcTimestamp field instead.")]
        [global::ProtoBuf.ProtoMember(21)]
        public long ActivationUtcTime{ get; set;}

        /// <summary>
        /// The nullable activation, suspension and good-thru timestamps are left out of the message
        /// when null.
        /// </summary>
        [global::ProtoBuf.ProtoMember(28, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime? ActivationUtcTimestamp{ get; set;}

        [System.Obsolete("Property is deprecated, please use SuspensionUtcTimestamp field instead.")]
        [global::ProtoBuf.ProtoMember(22)]
        public long SuspensionUtcTime{ get; set;}

        [global::ProtoBuf.ProtoMember(29, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime? SuspensionUtcTimestamp{ get; set;}

        /// <summary>
        /// Tag numbers here do not follow declaration order, for example 39 placed between 29 and
        /// 24. Only the numbers must stay stable and unique for the peer to decode the message.
        /// </summary>
        [global::ProtoBuf.ProtoMember(39)]
        public string AlgoStrategy{ get; set;}

        [System.Obsolete("Property is deprecated, please use GoodThruUtcTimestamp field instead.")]
        [global::ProtoBuf.ProtoMember(24)]
        public long GoodThruUtcTime{ get; set;}

        [global::ProtoBuf.ProtoMember(30, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime? GoodThruUtcTimestamp{ get; set;}

        [global::ProtoBuf.ProtoMember(25)]
        public bool IsUserAttributeChecked{ get; set;}

        [global::ProtoBuf.ProtoMember(31)]
        public OpenCloseInstruction OpenCloseInstruction{ get; set;}

        [global::ProtoBuf.ProtoMember(32)]
        public SpeculationType SpeculationType{ get; set;}

        [System.Obsolete("Property is deprecated, This operation is no longer supported.")]
        [global::ProtoBuf.ProtoMember(33)]
        public uint ObsoleteDiscretionaryOffset{ get; set;}

        [global::ProtoBuf.ProtoMember(40)]
        public string ContributorId{ get; set;}

        [global::ProtoBuf.ProtoMember(41)]
        public string ExecutionSourceCode{ get; set;}

        /// <summary>
        /// A nested message; when it is left null, no tag 42 is written.
        /// </summary>
        [global::ProtoBuf.ProtoMember(42)]
        public CrossOrderParameters CrossOrderParameters{ get; set;}

        [global::ProtoBuf.ProtoMember(43)]
        public string ExternalAccountNumber{ get; set;}
    }
}
