/*
 * Protobuf-net contract for a pair of name and value strings with a deleted flag, using lowercase
 * property names.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared
{
    [ProtoContract]
    public class NamedValue
    {
        [ProtoMember(1)]
        public string name { get; set; }
        [ProtoMember(2)]
        public string value { get; set; }
        [ProtoMember(3)]
        public bool deleted { get; set; }
    }
}
