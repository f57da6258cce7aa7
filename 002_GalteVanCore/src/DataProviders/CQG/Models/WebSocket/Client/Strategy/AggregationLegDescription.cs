using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy
{
  /// <summary>
  /// Defines one node of an aggregation pattern.
  /// </summary>
  /// <remarks>
  /// Leg description defines:
  /// * only one execution type, market-taking or market making, for the node. 
  /// </remarks>
  [ProtoContract]
  public class AggregationLegDescription
  {
    /// <summary>
    /// Node index, which identifies this leg in the made pattern.
    /// </summary>
    /// <remarks>
    /// Note: AGGR strategy cannot contain order that creates spread on AGGR level.
    /// So maximum NodeIndex value should be 254 and cannot be 255.
    /// </remarks>
    [ProtoMember(1)]
    public uint NodeIndex { get; set; }

    /// <summary>
    /// Working threshold we want the primary leg to be worked at.
    /// Working threshold at which the leg should become executable.
    /// </summary>
    /// <remarks>
    /// Note: use WorkingThreshold instead.
    /// </remarks>
    [Obsolete("Note: use WorkingThreshold instead.")]
    [ProtoMember(2)]
    public uint Uint32WorkingThreshold { get; set; }

    /// <summary>
    /// Working threshold we want the primary leg to be worked at.
    /// Working threshold at which the leg should become executable.
    /// </summary>
    [ProtoMember(5)]
    public decimal WorkingThreshold { get; set; }

    /// <summary>
    /// Parameters of market-taking execution.
    /// </summary>
    [ProtoMember(3)]
    public MarketTakingParameters? MarketTakingParameters { get; set; }

    /// <summary>
    /// Parameters of market-making execution.
    /// </summary>
    [ProtoMember(4)]
    public MarketMakingParameters? MarketMakingParameters { get; set; }
  }
}
