/*
 * Protobuf-net contract for one strategy node, holding a uint operation code, a LegDefinition in
 * the lowercase leg property and a NestedStrategy, at fields 2 to 4.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server
{
    [ProtoContract]
    public class StrategyNodeDefinition
    {
        [ProtoMember(2)]
        public uint NodeOperation { get; set; }
        [ProtoMember(3)]
        public LegDefinition leg { get; set; }
        [ProtoMember(4)]
        public NestedStrategy NestedStrategy { get; set; }
    }
}
