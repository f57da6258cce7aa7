using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy
{
  /// <summary>
  /// Describes all possible strategy types. The only proper type will be
  /// applied to strategy equal to order type.
  /// </summary>
  [ProtoContract]
  public class StrategyTradingParameters
  {
    /// <summary>
    /// Parameters for market strategy.
    /// </summary>
    [ProtoMember(1)]
    public List<StrategyMarketOrderParameters> MarketOrderParameters { get; set; } = new List<StrategyMarketOrderParameters>();

    /// <summary>
    /// Parameters for limit strategy.
    /// </summary>
    [ProtoMember(2)]
    public List<StrategyLimitOrderParameters> LimitOrderParameters { get; set; } = new List<StrategyLimitOrderParameters>();

    /// <summary>
    /// Parameters for stop strategy.
    /// </summary>
    /// <remarks>
    /// Ignored if stop order support is off for this strategy.
    /// </remarks>
    [ProtoMember(3)]
    public List<StrategyStopOrderParameters> StopOrderParameters { get; set; } = new List<StrategyStopOrderParameters>();

    /// <summary>
    /// Parameters for aggregation strategy.
    /// </summary>
    [ProtoMember(4)]
    public List<StrategyAggregationParameters> AggregationParameters { get; set; } = new List<StrategyAggregationParameters>();

    /// <summary>
    /// Parameters for strategy legs trading options.
    /// </summary>
    /// <remarks>
    /// Can be used together with other parameters configurations.
    /// </remarks>
    [ProtoMember(5)]
    public List<StrategyOrderLegParameters> LegParameters { get; set; } = new List<StrategyOrderLegParameters>();
  }
}
