using ProtoBuf;
using ClientEnums = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy.Enums;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy
{
  /// <summary>
  /// Defines strategy as usual stop order.
  /// </summary>
  /// <remarks>
  /// Stop order (one-node pattern) is the only possible pattern.
  /// </remarks>
  [ProtoContract]
  public class StrategyStopOrderParameters
  {
    /// <summary>
    /// Defines an element of the pattern, assist order of which will be described by this message.
    /// </summary>
    [ProtoMember(1)]
    public uint NodeIndex { get; set; }

    /// <summary>
    /// Defines signal for the order (mid, bid or ask).
    /// </summary>
    [ProtoMember(2)]
    public ClientEnums.StopSide StopSide { get; set; }

    /// <summary>
    /// If true, then all assist orders are canceled after complete execution of the primary.
    /// </summary>
    [ProtoMember(3)]
    public bool ReplenishOnPrimaryFill { get; set; }
  }
}
