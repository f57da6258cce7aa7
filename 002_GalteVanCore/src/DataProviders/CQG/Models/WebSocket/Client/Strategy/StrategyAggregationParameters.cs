using ProtoBuf;
using ClientEnums = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy.Enums;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy
{
  /// <summary>
  /// Defines an execution pattern for the strategy order.
  /// </summary>
  /// <remarks>
  /// Primary leg has to exist in any valid pattern.
  /// </remarks>
  [ProtoContract]
  public class StrategyAggregationParameters
  {
    /// <summary>
    /// Defines an element of the pattern, assist order of which will be described by this message.
    /// </summary>
    [ProtoMember(1)]
    public uint NodeIndex { get; set; }

    /// <summary>
    /// Should be set to CancelExecType for this configuration.
    /// </summary>
    [ProtoMember(2)]
    public ClientEnums.AggrOverfillMode OverfillMode { get; set; }

    /// <summary>
    /// Defines price shifting parameters. Taken into account, if StopOrderHandlingMode set to strict mode.
    /// </summary>
    [ProtoMember(3)]
    public PriceShifting? PriceShifting { get; set; }

    /// <summary>
    /// Defines a list of legs in the pattern. Mandatory to have only one primary leg in list.
    /// </summary>
    [ProtoMember(4)]
    public List<AggregationLegDescription> PatternLegs { get; set; } = new List<AggregationLegDescription>();
  }
}
