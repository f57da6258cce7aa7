using System;
using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    /// <summary>
    /// Represents a trade in the CQG WebSocket API
    /// </summary>
    [ProtoContract]
    public class Trade
    {
        /// <summary>
        /// Trade identifier
        /// </summary>
        [ProtoMember(1)]
        public string TradeId { get; set; }

        /// <summary>
        /// Contract ID of the trade
        /// </summary>
        [ProtoMember(2)]
        public uint contract_id;

        /// <summary>
        /// Price correction value
        /// </summary>
        [ProtoMember(13)]
        public double price_correct;

        /// <summary>
        /// Trade UTC time (deprecated)
        /// </summary>
        [ProtoMember(4), Obsolete("Note: use trade_utc_timestamp field instead.")]
        public long TradeUtcTime { get; set; }

        /// <summary>
        /// Statement date
        /// </summary>
        [ProtoMember(3)]
        public long StatementDate;

        /// <summary>
        /// Trade UTC timestamp
        /// </summary>
        [ProtoMember(12, DataFormat = DataFormat.WellKnown)]
        public DateTime? TradeUtcTimestamp { get; set; }

        /// <summary>
        /// Trade date
        /// </summary>
        [ProtoMember(5)]
        public long TradeDate { get; set; }

        /// <summary>
        /// Price of the trade (scaled)
        /// </summary>
        [ProtoMember(6)]
        public long ScaledPrice { get; set; }

        /// <summary>
        /// Side of the trade (Buy/Sell)
        /// </summary>
        [ProtoMember(7)]
        public Side Side { get; set; }

        /// <summary>
        /// Quantity (deprecated)
        /// </summary>
        [ProtoMember(8), Obsolete("Note: use qty field instead.")]
        public uint Uint32Qty { get; set; }

        /// <summary>
        /// Quantity of the trade
        /// </summary>
        [ProtoMember(16)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal Qty { get; set; }

        /// <summary>
        /// Trade counterparty
        /// </summary>
        [ProtoMember(9)]
        public string TradeCounterparty { get; set; }

        /// <summary>
        /// Is the trade aggressive
        /// </summary>
        [ProtoMember(10)]
        public bool IsAggressive { get; set; }

        /// <summary>
        /// Leg execution ID
        /// </summary>
        [ProtoMember(11)]
        public string LegExecutionId { get; set; }

        /// <summary>
        /// Open/close effect of the trade
        /// </summary>
        [ProtoMember(14)]
        public OpenCloseInstruction OpenCloseEffect { get; set; }

        /// <summary>
        /// Speculation type of the trade
        /// </summary>
        [ProtoMember(15)]
        public SpeculationType SpeculationType { get; set; }

        /// <summary>
        /// Trade match ID
        /// </summary>
        [ProtoMember(17)]
        public string TradeMatchId { get; set; }

        /// <summary>
        /// Specific contract ID
        /// </summary>
        [ProtoMember(18)]
        public uint SpecificContractId { get; set; }
    }
}
