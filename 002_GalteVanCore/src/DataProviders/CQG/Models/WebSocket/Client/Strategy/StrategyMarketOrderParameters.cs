using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy
{
  /// <summary>
  /// Defines strategy as market, any combination except limit-limit, aggregation.
  /// </summary>
  /// <remarks>
  /// Primary leg has to exist in any valid pattern.
  /// </remarks>
  [ProtoContract]
  public class StrategyMarketOrderParameters
  {
    /// <summary>
    /// Defines an element of the pattern, assist order of which will be described by this message.
    /// </summary>
    [ProtoMember(1)]
    public uint NodeIndex { get; set; }

    /// <summary>
    /// If true, then all assist orders are canceled after complete execution of the primary.
    /// </summary>
    [ProtoMember(2)]
    public bool ReplenishOnPrimaryFill { get; set; }
  }
}
