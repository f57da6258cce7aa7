/*
 * Protobuf-net contract for one user attribute: a name, a value string and a deleted flag at
 * fields 1 to 3.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared
{
    [ProtoContract]
    public class UserAttribute
    {
        [ProtoMember(1)]
        public string Name { get; set; }
        [ProtoMember(2)]
        public string value { get; set; }
        [ProtoMember(3)]
        public bool deleted { get; set; }
    }
}
