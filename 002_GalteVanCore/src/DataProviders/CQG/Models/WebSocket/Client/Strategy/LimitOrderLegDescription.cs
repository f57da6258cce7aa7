using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy
{
  /// <summary>
  /// Defines one leg of a limit strategy.
  /// </summary>
  [ProtoContract]
  public class LimitOrderLegDescription
  {
    /// <summary>
    /// Defines an element of the pattern, assist order of which will be described by this message.
    /// </summary>
    /// <remarks>
    /// Note: AGGR strategy cannot contain order that creates spread on AGGR level.
    /// So maximum NodeIndex value should be 254 and cannot be 255.
    /// </remarks>
    [ProtoMember(1)]
    public uint NodeIndex { get; set; }

    /// <summary>
    /// Defines a ratio when execution reports for primary order change proportional certain quantity of assist.
    /// </summary>
    /// <remarks>
    /// I.e. total assist quantity maintained for each visible partial on primary.
    /// </remarks>
    [ProtoMember(8)]
    public double ProportionalExecutionRatio { get; set; }

    /// <summary>
    /// Defines ratio of pattern lot size to lot size defined in contract metadata for this leg.
    /// <remarks>
    /// The option is ignored when pattern lot size is set.
    /// </remarks>
    /// </summary>
    [ProtoMember(9)]
    public double VolumeMultiplier { get; set; }

    /// <summary>
    /// Deprecated field.
    /// </summary>
    [Obsolete("Note: use WorkThreshold field instead.")]
    [ProtoMember(10)]
    public uint Uint32WorkThreshold { get; set; }

    /// <summary>
    /// Working threshold at which the leg should become executable.
    /// </summary>
    [ProtoMember(11)]
    public decimal WorkThreshold { get; set; }
  }
}
