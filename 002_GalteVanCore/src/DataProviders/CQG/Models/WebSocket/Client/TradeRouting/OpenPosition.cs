using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;
using Decimal = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal;
using OrderRequestEnums = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting
{
  /// <summary>
  /// Defines an open position.
  /// </summary>
  [ProtoContract]
  public class OpenPosition
  {
    /// <summary>
    /// Id of the purchase and sales group containing the position.
    /// </summary>
    [ProtoMember(1)]
    public int Id { get; set; }

    /// <summary>
    /// Open position qty.
    /// </summary>
    [ProtoMember(2)]
    public uint Uint32Qty { get; set; }

    /// <summary>
    /// Open position qty.
    /// </summary>
    [ProtoMember(12)]
    public Decimal Qty { get; set; } = new Decimal();

    /// <summary>
    /// Open position price correct to account for FIFO (ON) vs PAL (OFF) tracking of open position lots.
    /// </summary>
    [ProtoMember(3)]
    public double PriceCorrect { get; set; }

    /// <summary>
    /// Raw long trade date under tag 4, matching MatchedTrade.TradeDate.
    /// </summary>
    [ProtoMember(4)]
    public long TradeDate { get; set; }

    /// <summary>
    /// Raw long statement date under tag 5, matching MatchedTrade.StatementDate.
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
    /// Successor of the obsolete TradeUtcTime. Written as a well-known Timestamp, and omitted when
    /// null.
    /// </summary>
    [ProtoMember(8, DataFormat = DataFormat.WellKnown)]
    public DateTime? TradeUtcTimestamp { get; set; }

    /// <summary>
    /// Tag 7 is declared out of order with tag 8; only the tag numbers, not their order, fix the
    /// wire layout.
    /// </summary>
    [ProtoMember(7)]
    public bool IsAggregated { get; set; }

    /// <summary>
    /// Flag showing whether this it is short open position.
    /// </summary>
    [ProtoMember(9)]
    public bool IsShort { get; set; }

    /// <summary>
    /// A flag showing that differences between PandL2 mode and PandL mode
    /// (i.e. starting balance) were applied.
    /// </summary>
    [ProtoMember(10)]
    public bool IsYesterday { get; set; }

    /// <summary>
    /// Position speculation type setting for the position. 
    /// Possible options: 
    ///     1 - SPECULATIVE
    ///     2 - HEDGE
    /// </summary>
    [ProtoMember(11)]
    public OrderRequestEnums.SpeculationType SpeculationType { get; set; }
  }
}
