/*
 * Protobuf-net contract for one strategy leg: contract id, node index, ratios, price offset,
 * covering price and option delta.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server
{
    [ProtoContract]
    public class LegDefinition
    {
        [ProtoMember(1)]
        public uint ContractId { get; set; }
        [ProtoMember(2)]
        public uint NodeIndex { get; set; }
        /// <summary>
        /// The quantity ratio comes twice, as a double at field 3 and as a decimal at field 8, and
        /// both are kept as received.
        /// </summary>
        [ProtoMember(3)]
        public double DoubleQtyRatio { get; set; }
        [ProtoMember(8)]
        public decimal QtyRatio { get; set; }
        [ProtoMember(4)]
        public double PriceRatio { get; set; }
        [ProtoMember(5)]
        public double PriceOffset { get; set; }
        [ProtoMember(6)]
        public double CoveringPrice { get; set; }
        [ProtoMember(7)]
        public decimal OptionDelta { get; set; }
    }
}
