/*
 * Protobuf-net contract holding two flags that narrow an account selection; both default to false.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting;

[ProtoContract]
public class AccountFilter
{
    [ProtoMember(1)]
    public bool ExcludeOmnibus { get; set; }
    [ProtoMember(2)]
    public bool ExcludeGroupMember { get; set; }
}
