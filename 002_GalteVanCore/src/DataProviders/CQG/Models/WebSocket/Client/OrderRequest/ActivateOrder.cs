using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
  /// <summary>
  /// Defines working order activation parameters. 
  /// </summary>
  [ProtoContract]
  public class ActivateOrder
  {
    /// <summary>
    /// Unique identifier of the order, which should be used for order activation.
    /// </summary>
    [ProtoMember(1)]
    public string? OrderId { get; set; }

    /// <summary>
    /// Identifier of the account, which submitted the order.
    /// </summary>
    [ProtoMember(2)]
    public int AccountId { get; set; }

    /// <summary>
    /// Original client order id.
    /// </summary>
    [ProtoMember(3)]
    public string? OrigClOrderId { get; set; }

    /// <summary>
    /// Id assigned by client.
    /// </summary>
    [ProtoMember(4)]
    public string? ClOrderId { get; set; }

    /// <summary>
    /// Note: use when_utc_timestamp field instead.
    /// </summary>
    [Obsolete("Note: use when_utc_timestamp field instead.")]
    [ProtoMember(5)]
    public long WhenUtcTime { get; set; }

    /// <summary>
    /// Replaces the obsolete WhenUtcTime (tag 5). Non-nullable, so it is always serialized and must
    /// be set.
    /// </summary>
    [ProtoMember(6, DataFormat = DataFormat.WellKnown)]
    public DateTime WhenUtcTimestamp { get; set; }

    /// <summary>
    /// Defines order's extra attributes.
    /// </summary>
    [ProtoMember(7)]
    public List<NamedValue> ExtraAttributes { get; set; } = new List<NamedValue>();

    /// <summary>
    /// Source of the request for activation (i.e. SAMI).
    /// </summary>
    [ProtoMember(8)]
    public string? ExecutionSourceCode { get; set; }
  }
}
