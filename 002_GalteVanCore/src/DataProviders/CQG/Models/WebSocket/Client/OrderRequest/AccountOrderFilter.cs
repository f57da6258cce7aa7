using ProtoBuf;
using OrderRequestEnums = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
  /// <summary>
  /// Filter for account orders. ContractId is uint, so the "&lt;= 0" case in its comment can only
  /// ever be 0.
  /// </summary>
  [ProtoContract]
  public class AccountOrderFilter
  {
    /// <summary>
    /// Id of account to filter orders by.
    /// </summary>
    [ProtoMember(1)]
    public int AccountId { get; set; }

    /// <summary>
    /// Flag showing whether to filter the orders by "mine" flag.
    /// </summary>
    [ProtoMember(2)]
    public bool Mine { get; set; }

    /// <summary>
    /// Flag showing whether working orders only should be returned.
    /// </summary>
    [ProtoMember(3)]
    public bool Suspended { get; set; }

    /// <summary>
    /// Filter the orders by a specified side.
    /// </summary>
    [ProtoMember(4)]
    public OrderRequestEnums.Side Side { get; set; }

    /// <summary>
    /// Filter the orders by a specified contract ID. Note that values &lt;= 0 includes orders for any contracts.
    /// </summary>
    [ProtoMember(5)]
    public uint ContractId { get; set; }

    /// <summary>
    /// Flag showing whether to return only current day orders..
    /// </summary>
    [ProtoMember(6)]
    public bool CurrentDayOnly { get; set; }
  }
}
