/*
 * Carries a cross order's per-side allocations, a double price, a transaction id and per-leg
 * allocations. Neither list has an initializer, so both are null on a new instance.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class CrossOrderParameters
    {
        [global::ProtoBuf.ProtoMember(1)]
        public List<SideAllocation> SideAllocations{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public double Price{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public string TransactionId{ get; set;}

        [global::ProtoBuf.ProtoMember(4)]
        public List<LegAllocation> LegAllocations{ get; set;}
    }
}
