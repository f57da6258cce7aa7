/*
 * Protobuf-net contract for one tick size tier keyed by a uint Id, with its tick size and tick
 * value as doubles.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server
{
    [ProtoContract]
    public class TickSizeByDateTillExpiration
    {
        [ProtoMember(1)]
        public uint Id { get; set; }
        [ProtoMember(2)]
        public double TickSize { get; set; }
        [ProtoMember(3)]
        public double TickValue { get; set; }
    }
}
