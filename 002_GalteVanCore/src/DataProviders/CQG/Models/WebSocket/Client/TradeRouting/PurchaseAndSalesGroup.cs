using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting
{
  /// <summary>
  /// PS group is a collection of matched fills.
  /// </summary>
  [ProtoContract]
  public class PurchaseAndSalesGroup
  {
    /// <summary>
    /// Uniquely identifies PS group within an account summary.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Matched fills, which combine the PS group.
    /// </summary>
    public List<MatchedTrade> MatchedTrades { get; set; } = new List<MatchedTrade>();

    /// <summary>
    /// PnL of completed fills.
    /// </summary>
    /// <remarks>
    /// Note: may be 0 for open positions.
    /// </remarks>
    public double RealizedProfitLoss { get; set; }
  }
}
