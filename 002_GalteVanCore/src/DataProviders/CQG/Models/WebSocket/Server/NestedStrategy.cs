/*
 * Protobuf-net contract for a strategy nested inside another, with its own StrategyDefinition so
 * the tree can recurse, plus a contract id and quantity and price ratios.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server
{
    [ProtoContract]
    public class NestedStrategy
    {
        [ProtoMember(1)]
        public StrategyDefinition Definition { get; set; }
        [ProtoMember(4)]
        public uint ContractId { get; set; }
        [ProtoMember(2)]
        public double DoubleQtyRatio { get; set; }
        [ProtoMember(5)]
        public decimal QtyRatio { get; set; }
        [ProtoMember(3)]
        public double PriceRatio { get; set; }
    }
}
