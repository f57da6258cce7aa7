using System;
using System.Collections.Generic;
using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    /// <summary>
    /// Contains the status of a trade.
    /// </summary>
    [ProtoContract]
    public class TransactionStatus
    {
        /// <summary>
        /// Trading action being responded to by this status message.
        /// </summary>
        [ProtoMember(1)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.TransactionStatus Status { get; set; }

        /// <summary>
        /// ID of the trade instruction being responded to.
        /// </summary>
        [ProtoMember(2)]
        public long TransId { get; set; }

        /// <summary>
        /// Time of the query response to the client.
        /// </summary>
        [ProtoMember(3), Obsolete("Note: use trans_utc_timestamp field instead.")]
        public long TransUtcTime { get; set; }

        /// <summary>
        /// Time of the query response to the client.
        /// </summary>
        [ProtoMember(40, DataFormat = DataFormat.WellKnown)]
        public DateTime? TransUtcTimestamp { get; set; }

        /// <summary>
        /// ID of the original trade instruction.
        /// </summary>
        [ProtoMember(4)]
        public long RefTransId { get; set; }

        /// <summary>
        /// Original user-specified client order ID.
        /// </summary>
        [ProtoMember(5)]
        public string OrigClOrderId { get; set; }

        /// <summary>
        /// Client order ID value for new or updated order.
        /// </summary>
        [ProtoMember(6)]
        public string ClOrderId { get; set; }

        /// <summary>
        /// Quantity executed.
        /// </summary>
        [ProtoMember(7), Obsolete("Note: use fill_qty field instead.")]
        public uint Uint32FillQty { get; set; }

        /// <summary>
        /// Quantity executed.
        /// </summary>
        [ProtoMember(52)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal FillQty { get; set; }

        /// <summary>
        /// Price at which the last trade occurred after price scaling.
        /// </summary>
        [ProtoMember(8)]
        public long ScaledFillPrice { get; set; }

        /// <summary>
        /// List of Trade messages.
        /// </summary>
        [ProtoMember(9)]
        public List<Trade> Trades { get; set; }

        /// <summary>
        /// List of StrategyLegFill messages.
        /// </summary>
        [ProtoMember(38)]
        public List<StrategyLegFill> StrategyLegFills { get; set; }

        /// <summary>
        /// Synthetic staged order info. This creates a relationship between synthetic
        /// strategy with identified underlying legs, combo strategy and standalone instrument.
        /// </summary>
        [ProtoMember(39)]
        public SyntheticHang SyntheticHang { get; set; }

        /// <summary>
        /// Previous order quantity value when order is being updated.
        /// </summary>
        [ProtoMember(10), Obsolete("Note: use prev_order_qty field instead.")]
        public uint Uint32PrevOrderQty { get; set; }

        /// <summary>
        /// Previous order quantity value when order is being updated.
        /// </summary>
        [ProtoMember(53)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal PrevOrderQty { get; set; }

        /// <summary>
        /// Current order quantity value.
        /// </summary>
        [ProtoMember(11), Obsolete("Note: use order_qty field instead.")]
        public uint Uint32OorderQty { get; set; }

        /// <summary>
        /// Current order quantity value.
        /// </summary>
        [ProtoMember(54)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal OrderQty { get; set; }

        /// <summary>
        /// Previous limit price after price scaling when order is being updated.
        /// </summary>
        [ProtoMember(12)]
        public long ScaledPrevLimitPrice { get; set; }

        /// <summary>
        /// Current limit price after price scaling.
        /// </summary>
        [ProtoMember(13)]
        public long ScaledLimitPrice { get; set; }

        /// <summary>
        /// Previous stop price after price scaling when order is being updated.
        /// </summary>
        [ProtoMember(14)]
        public long ScaledPrevStopPrice { get; set; }

        /// <summary>
        /// Current stop price after price scaling.
        /// </summary>
        [ProtoMember(15)]
        public long ScaledStopPrice { get; set; }

        /// <summary>
        /// Previous quantity that can be displayed in the market for an iceberg order when order is being updated
        /// </summary>
        [ProtoMember(16), Obsolete("Note: use prev_visible_qty field instead.")]
        public uint UintPrevVisibleQty { get; set; }

        /// <summary>
        /// Previous quantity that can be displayed in the market for an iceberg order when order is being updated
        /// </summary>
        [ProtoMember(55)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal PrevVisibleQty { get; set; }

        /// <summary>
        /// Quantity that can be displayed in the market for an iceberg order
        /// </summary>
        [ProtoMember(17), Obsolete("Note: use visible_qty field instead.")]
        public uint UintVisibleQty { get; set; }

        /// <summary>
        /// Quantity that can be displayed in the market for an iceberg order
        /// </summary>
        [ProtoMember(56)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal VisibleQty { get; set; }

        /// <summary>
        /// Previous minimum quantity that can trade in the execution at any given instant for iceberg order when order is being updated
        /// </summary>
        [ProtoMember(18), Obsolete("Note: use prev_min_visible_qty field instead.")]
        public uint UintPrevMinVisibleQty { get; set; }

        /// <summary>
        /// Previous minimum quantity that can trade in the execution at any given instant for iceberg order when order is being updated
        /// </summary>
        [ProtoMember(57)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal PrevMinVisibleQty { get; set; }

        /// <summary>
        /// Minimum quantity that can trade in the execution at any given instant for iceberg order.
        /// </summary>
        [ProtoMember(19), Obsolete("Note: use min_visible_qty field instead.")]
        public uint UintMinVisibleQty { get; set; }

        /// <summary>
        /// Minimum quantity that can trade in the execution at any given instant for iceberg order.
        /// </summary>
        [ProtoMember(58)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal MinVisibleQty { get; set; }

        /// <summary>
        /// Previous order quantity executed when order is being updated
        /// </summary>
        [ProtoMember(20), Obsolete("Note: use prev_fill_qty field instead.")]
        public uint UintPrevFillQty { get; set; }

        /// <summary>
        /// Previous order quantity executed when order is being updated
        /// </summary>
        [ProtoMember(59)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal PrevFillQty { get; set; }

        /// <summary>
        /// Previous price at which the last trade occurred after price scaling when order is being updated
        /// </summary>
        [ProtoMember(21)]
        public long ScaledPrevFillPrice { get; set; }

        /// <summary>
        /// Previous order type when order is being updated
        /// </summary>
        [ProtoMember(22)]
        public OrderType PrevOrderType { get; set; }

        /// <summary>
        /// Current order type
        /// </summary>
        [ProtoMember(23)]
        public OrderType OrderType { get; set; }

        /// <summary>
        /// Previous execution instructions when order is being updated
        /// </summary>
        [ProtoMember(24)]
        List<ExecInstruction> PrevExecInstructions { get; set; }

        /// <summary>
        /// Current execution instructions
        /// </summary>
        [ProtoMember(25)]
        List<ExecInstruction> ExecInstructions { get; set; }

        /// <summary>
        /// Previous order duration when order is being updated
        /// </summary>
        [ProtoMember(26)]
        public Duration PrevDuration { get; set; }

        /// <summary>
        /// Current order duration
        /// </summary>
        [ProtoMember(27)]
        public Duration Duration { get; set; }

        /// <summary>
        /// Previous Good Thru Date when order is being updated
        /// </summary>
        [ProtoMember(28)]
        public long PrevGoodThruDate { get; set; }

        /// <summary>
        /// Current Good Thru Date
        /// </summary>
        [ProtoMember(29)]
        public long GoodThruDate { get; set; }

        /// <summary>
        /// Rejection code indicating why an order was rejected
        /// </summary>
        [ProtoMember(30)]
        public uint RejectCode { get; set; }

        /// <summary>
        /// Specifies the firm/member on the counterparty side of a fill
        /// </summary>
        [ProtoMember(31)]
        public string FillCounterparty { get; set; }

        /// <summary>
        /// ClOrderId of the order being filled, of the ancestor order in the presence of a correction
        /// </summary>
        [ProtoMember(32)]
        public string RouteClOrderId { get; set; }

        /// <summary>
        /// Human readable description of an order state
        /// </summary>
        [ProtoMember(33)]
        public string TextMessage { get; set; }

        /// <summary>
        /// Previous Good Thru Date in UTC when order is being updated
        /// </summary>
        [ProtoMember(34), Obsolete("Note: use prev_good_thru_utc_timestamp field instead.")]
        public long PrevGoodThruUtcTime { get; set; }

        /// <summary>
        /// Current Good Thru Date in UTC
        /// </summary>
        [ProtoMember(35), Obsolete("Note: use good_thru_utc_timestamp field instead.")]
        public long GoodThruUtcTime { get; set; }

        /// <summary>
        /// Current Good Thru Date in UTC
        /// </summary>
        [ProtoMember(42, DataFormat = DataFormat.WellKnown)]
        public DateTime GoodThruUtcTimestamp { get; set; }

        /// <summary>
        /// Previous Good Thru Date in UTC when order is being updated
        /// </summary>
        [ProtoMember(41, DataFormat = DataFormat.WellKnown)]
        public DateTime PrevGoodThruUtcTimestamp { get; set; }

        /// <summary>
        /// True if the order is an aggressive order
        /// </summary>
        [ProtoMember(64)]
        public bool IsAggressive { get; set; }

        /// <summary>
        /// Client regulatory algorithm ID
        /// </summary>
        [ProtoMember(36)]
        public uint ClientRegulatoryAlgorithmId { get; set; }

        /// <summary>
        /// Effective regulatory algorithm ID
        /// </summary>
        [ProtoMember(37)]
        public uint EffectiveRegulatoryAlgorithmId { get; set; }

        /// <summary>
        /// Specify which algorithm generated an order where the firm deems the order algorithmic.
        /// </summary>
        [ProtoMember(43)]
        public string MifidAlgorithmId { get; set; }

        /// <summary>
        /// Type of value of MiFIDAlgorithmId in mifid_algorithm_id.
        /// </summary>
        [ProtoMember(44)]
        public MiFIDAlgorithmIdType MifidAlgorithmIdType { get; set; }

        /// <summary>
        /// Specify which algorithm generated the order.
        /// </summary>
        [ProtoMember(45)]
        public string MifidAppliedAlgorithmId { get; set; }

        /// <summary>
        /// Type of value of MiFIDAlgorithmId in mifid_applied_algorithm_id.
        /// </summary>
        [ProtoMember(46)]
        public MiFIDAlgorithmIdType MifidAppliedAlgorithmIdType { get; set; }

        /// <summary>
        /// Specify which algorithm or individual was responsible for the execution decision of an order.
        /// </summary>
        [ProtoMember(47)]
        public string MifidExecutionDecision { get; set; }

        /// <summary>
        /// True if MifidExecutionDecision is an algorithm.
        /// </summary>
        [ProtoMember(67)]
        public bool MifidExecutionDecisionIsAlgo { get; set; }

        /// <summary>
        /// Position effect of the order
        /// </summary>
        [ProtoMember(48)]
        public OpenCloseInstruction OpenCloseEffect { get; set; }

        /// <summary>
        /// Type of order, hedge or non-hedge
        /// </summary>
        [ProtoMember(49)]
        public SpeculationType SpeculationType { get; set; }

        /// <summary>
        /// Previous Discretionary Offset
        /// </summary>
        [ProtoMember(50), Obsolete("This operation is no longer supported.")]
        public uint ObsoletePrevDiscretionaryOffset { get; set; }

        /// <summary>
        /// Discretionary Offset
        /// </summary>
        [ProtoMember(51), Obsolete("This operation is no longer supported.")]
        public uint ObsoleteDiscretionaryOffset { get; set; }

        /// <summary>
        /// Specifies which algorithm or individual was responsible for the investment decision behind a order.
        /// </summary>
        [ProtoMember(61)]
        public string MifidInvestmentDecision { get; set; }

        /// <summary>
        /// True if the investment decision is an algorithm.
        /// </summary>
        [ProtoMember(62)]
        public bool MifidInvestmentDecisionIsAlgo { get; set; }

        /// <summary>
        /// Mifid specific field to derive what application/algo responsible for decision making in the trading lifecycle
        /// </summary>
        [ProtoMember(65)]
        public bool IsAutomated { get; set; }

        /// <summary>
        /// Mifid specific field to derive the execution source code after an order is filled via match engine/exchange
        /// </summary>
        [ProtoMember(63)]
        public string ExecutionSourceCode { get; set; }

        /// <summary>
        /// Trade match ID
        /// </summary>
        [ProtoMember(66)]
        public string TradeMatchId { get; set; }
    }
}
