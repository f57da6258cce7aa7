using ProtoBuf;
using ClientEnums = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy.Enums;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy
{
  /// <summary>
  /// Adds trading parameters to a strategy leg.
  /// </summary>
  /// <remarks>
  /// Message takes account id, which is going to be set to legs of
  /// synthetic order. This mechanics should be used for trading through
  /// Coin Calculator, because this application doesn’t trade at the
  /// account level, it operates drafts.
  /// 
  /// This approach works for both server-side strategies and client-side
  /// strategies (when client entity is composed by a library in place of
  /// client side).
  /// </remarks>
  [ProtoContract]
  public class StrategyOrderLegParameters
  {
    /// <summary>
    /// Defines an element of the pattern, assist order of which will be described by this message.
    /// </summary>
    [ProtoMember(1)]
    public uint NodeIndex { get; set; }

    /// <summary>
    /// Id of the account to be used for the strategy leg.
    /// </summary>
    [ProtoMember(2)]
    public int AccountId { get; set; }

    /// <summary>
    /// Open/close instructions for futures accounts specification for the leg.
    /// </summary>
    [ProtoMember(3)]
    public uint OpenCloseInstruction { get; set; }

    /// <summary>
    /// Position speculation type setting for orders for
    /// aggregation strategy. See SpeculationType for options.
    /// </summary>
    [ProtoMember(4)]
    public uint ApeculationType { get; set; }
  }
}
