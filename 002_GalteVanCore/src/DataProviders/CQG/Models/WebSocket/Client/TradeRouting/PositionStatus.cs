using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting
{
  /// <summary>
  /// Defines a part or an entire position state.
  /// </summary>
  [ProtoContract]
  public class PositionStatus
  {
    /// <summary>
    /// List of subscription numbers, which use this trade market.
    /// </summary>
    [ProtoMember(1)]
    public List<uint> SubscriptionIds { get; set; } = new List<uint>();

    /// <summary>
    /// Flag showing whether this message is a part of a trade snapshot.
    /// </summary>
    [ProtoMember(2)]
    public bool IsSnapshot { get; set; }

    /// <summary>
    /// Id of the account whose position status is published.
    /// </summary>
    [ProtoMember(3)]
    public uint AccountId { get; set; }

    /// <summary>
    /// Contract whose position status is published.
    /// </summary>
    [ProtoMember(4)]
    public uint ContractId { get; set; }

    /// <summary>
    /// Deprecated field. To determine open position direction read data from <see cref="OpenPosition.IsShort"/> instead.
    /// </summary>
    [Obsolete("The attribute is deprecated, refer to OpenPosition.is_short instead. ")]
    [ProtoMember(5)]
    public bool IsShortOpenPosition { get; set; }

    /// <summary>
    /// Position parameters.
    /// </summary>
    [ProtoMember(6)]
    public List<OpenPosition> OpenPositions { get; set; } = new List<OpenPosition>();

    /// <summary>
    /// The list of pairs of opening/closing positions (fills), which are matched.
    /// </summary>
    [ProtoMember(7)]
    public List<PurchaseAndSalesGroup> PurchaseAndSalesGroups { get; set; } = new List<PurchaseAndSalesGroup>();

    /// <summary>
    /// Nullable, so a status that leaves it out decodes as null. Readers must check for null before
    /// using the metadata.
    /// </summary>
    [ProtoMember(8)]
    public Server.ContractMetadata? ContractMetadata { get; set; }

    /// <summary>
    /// Today's fill commissions.
    /// </summary>
    [ProtoMember(9)]
    public List<OrderRequest.Commission> TodayFillCommissions { get; set; } = new List<OrderRequest.Commission>();
  }
}
