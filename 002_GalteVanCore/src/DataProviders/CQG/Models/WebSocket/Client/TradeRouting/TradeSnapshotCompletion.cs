using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting
{
  /// <summary>
  /// Notifies the sender that a complete snapshot of the trade subscription has been sent.
  /// </summary>
  [ProtoContract]
  public class TradeSnapshotCompletion
  {
    /// <summary>
    /// Identifier of the trade subscription.
    /// </summary>
    [ProtoMember(1)]
    public uint SubscriptionId { get; set; }

    /// <summary>
    /// List of available snapshots for the subscription.
    /// </summary>
    [ProtoMember(2)]
    public List<SubscriptionScope> SubscriptionScopes { get; set; } = new List<SubscriptionScope>();
  }
}
