/*
 * One node of a compound order tree, holding an Order, a nested CompoundOrder or a UseOrder.
 * Nothing in this class stops more than one of them being set.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class CompoundOrderEntry
    {
        [global::ProtoBuf.ProtoMember(1)]
        public Order Order{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public CompoundOrder CompoundOrder{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public UseOrder UseOrder{ get; set;}
    }
}
