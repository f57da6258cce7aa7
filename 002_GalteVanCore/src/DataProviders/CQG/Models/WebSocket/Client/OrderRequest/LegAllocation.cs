/*
 * Allocates a quantity, price and side to one contract leg of a cross order. Qty is the built-in
 * System.Decimal, not the Shared.Decimal type that Order and SideAllocation use, so values need
 * converting when they move between those types.
 */
using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class LegAllocation
    {
        [global::ProtoBuf.ProtoMember(1)]
        public uint ContractId{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public decimal Qty{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public double Price{ get; set;}

        [global::ProtoBuf.ProtoMember(4)]
        public Side Side{ get; set;}

        [global::ProtoBuf.ProtoMember(5)]
        public long LegAllocId{ get; set;}

        [global::ProtoBuf.ProtoMember(6)]
        public string TradeMatchId{ get; set;}
    }
}
