/*
 * Wraps one CompoundOrder tree for submission, plus a bool PartialFillsHandling flag under tag 2.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class NewCompoundOrder
    {
        [global::ProtoBuf.ProtoMember(1)]
        public CompoundOrder CompoundOrder{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public bool PartialFillsHandling{ get; set;}
    }
}
