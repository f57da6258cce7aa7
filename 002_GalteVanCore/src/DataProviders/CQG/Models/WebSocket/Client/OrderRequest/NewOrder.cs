/*
 * Wraps a single Order for submission, together with a Suspend flag under tag 2.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class NewOrder
    {
        [global::ProtoBuf.ProtoMember(1)]
        public Order Order{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public bool Suspend{ get; set;}
    }
}
