using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
  /// <summary>
  /// PMA Approval/Rejection request.
  /// </summary>
  [ProtoContract]
  public class ApproveOrder
  {
    /// <summary>
    /// Order being approved or rejected, carried under tag 1.
    /// </summary>
    [ProtoMember(1)]
    public string? OrderId { get; set; }

    /// <summary>
    /// Account that owns the order.
    /// </summary>
    [ProtoMember(2)]
    public int AccountId { get; set; }

    /// <summary>
    /// Approve or reject, carried under tag 3; approve is 0, the default.
    /// </summary>
    [ProtoMember(3)]
    public Enums.Action Action { get; set; }

    /// <summary>
    /// Non-nullable well-known Timestamp that is always written; set it to the UTC request time.
    /// </summary>
    [ProtoMember(4, DataFormat = DataFormat.WellKnown)]
    public DateTime WhenUtcTimestamp { get; set; }

    /// <summary>
    /// Manual side-allocation for block trade.
    /// </summary>
    [ProtoMember(5)]
    public SideAllocation? SideAllocation { get; set; }

    /// <summary>
    /// Extra name/value attributes. An empty list sends nothing.
    /// </summary>
    [ProtoMember(6)]
    public List<NamedValue> ExtraAttributes { get; set; } = new List<NamedValue>();
  }
}
