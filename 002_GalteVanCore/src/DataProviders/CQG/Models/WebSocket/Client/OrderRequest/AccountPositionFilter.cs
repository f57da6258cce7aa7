using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
  /// <summary>
  /// Filter for account positions. Tag 1 keeps the name account_id; renaming the property does not
  /// change the wire, but renumbering the tag does.
  /// </summary>
  [ProtoContract]
  public class AccountPositionFilter
  {
    /// <summary>
    /// Id of account to filter positions by.
    /// </summary>
    [ProtoMember(1)]
    public int account_id { get; set; }

    /// <summary>
    /// Id of contract to filter positions by.
    /// </summary>
    [ProtoMember(2)]
    public uint ContractId { get; set; }

    /// <summary>
    /// Flag showing that only short positions should be returned.
    /// </summary>
    [ProtoMember(3)]
    public bool IsShort { get; set; }

    /// <summary>
    /// Flag showing whether to return current day positions only.
    /// </summary>
    [ProtoMember(4)]
    public bool CurrentDayOnly { get; set; }
  }
}
