using ProtoBuf;
using ClientEnums = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy.Enums;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy
{
  /// <summary>
  /// Defines strategy as limit-limit.
  /// </summary>
  /// <remarks>
  /// Primary leg has to exist in any valid pattern.
  /// </remarks>
  [ProtoContract]
  public class StrategyLimitOrderParameters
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

    /// <summary>
    /// Tag 3 holds the OverfillMode enum. Its wire value is the enum's integer, so renumbering enum
    /// members changes what is sent.
    /// </summary>
    [ProtoMember(3)]
    public ClientEnums.OverfillMode OverfillMode { get; set; }

    /// <summary>
    /// Align submitted to market assist order lot size to strategy lot size,
    /// so combo created by both contracts is multiple of strategy lot size.
    /// </summary>
    /// <remarks>
    /// Volume ratio (strategy - primary - assist) 2-5-3
    /// Assist and primary lot size is 10, strategy lot size is 2.
    /// OFF - we need align primary lot size to 20 (and possibly assist too).
    /// ON - we don't need such alignment, because combo created by primary and assist (10+10=20) is multiple of strategy lot size.
    /// </remarks>
    [ProtoMember(4)]
    public ClientEnums.AlignToStrategyLots AlignToStrategyLots { get; set; }

    /// <summary>
    /// Defines pricing method for assist orders.
    /// </summary>
    [ProtoMember(5)]
    public ClientEnums.PricingMethod PricingMethod { get; set; }

    /// <summary>
    /// Used if StopOrderHandlingMode == STRICT.
    /// N defines through how many price steps should shift (+/-) pending assist order towards M after primary fill exceeds specified quantity.
    /// </summary>
    [ProtoMember(6)]
    public PriceShifting? PriceShifting { get; set; }

    /// <summary>
    /// Defines a list of legs in the pattern. Mandatory to have only one primary leg in list.
    /// </summary>
    [ProtoMember(7)]
    public List<LimitOrderLegDescription> LegDescriptions { get; set; } = new List<LimitOrderLegDescription>();
  }
}
