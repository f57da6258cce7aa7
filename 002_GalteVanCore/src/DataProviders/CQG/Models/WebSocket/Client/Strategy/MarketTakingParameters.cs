using ProtoBuf;
using CqgEnums = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy.Enums;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy
{
  /// <summary>
  /// Defines a leg execution via market-taking.
  /// </summary>
  [ProtoContract]
  public class MarketTakingParameters
  {
    /// <summary>
    /// Percent (fraction) of quantity to allocate in fills for execution at this aggregation level.
    /// </summary>
    [ProtoMember(1)]
    public double allocation_percent { get; set; }

    /// <summary>
    /// Microseconds to wait after after entering/modifying an order at this working threshold and before attempting eFOK/eIOC.
    /// </summary>
    /// <remarks>
    /// If not working, eFOK/eIOC occurs immediately. If the primary price changes during the wait, timer resets.
    /// </remarks>
    [ProtoMember(2)]
    public uint WorkingTimeout { get; set; }
    
    /// <summary>
    /// Type of the order.
    /// </summary>
    [ProtoMember(3)]
    public CqgEnums.MarketTakingLimitOrderType OrderType { get; set; }
  }
}
