/*
 * Protobuf-net contract for one price tier: the tick size and tick value tied to a BoundaryPrice,
 * all as doubles.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server
{
    [ProtoContract]
    public class TickSizeByPrice
    {
        [ProtoMember(1)]
        public double TickSize { get; set; }
        [ProtoMember(2)]
        public double TickValue { get; set; }
        [ProtoMember(3)]
        public double BoundaryPrice { get; set; }
    }
}
