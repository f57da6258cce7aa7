/*
 * Four optional strings naming an account, referenced from SideAllocation next to its int
 * AccountId. Nothing here checks any of them.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class ExternalAccount
    {
        [global::ProtoBuf.ProtoMember(1)]
        public string ExternalAccountNumber{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public string AccountType{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public string AccountOrigin{ get; set;}

        [global::ProtoBuf.ProtoMember(4)]
        public string GiveUpMemberId{ get; set;}
    }
}
