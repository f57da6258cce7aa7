/*
 * Protobuf-net contract pairing a contributor id string with a list of NamedValue parameters, each
 * of which can be flagged deleted.
 */
using System.Collections.Generic;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server
{
    [ProtoContract]
    public class ContributorParameters
    {
        [ProtoMember(1)]
        public string ContributorId { get; set; }
        [ProtoMember(2)]
        public List<NamedValue> Parameters { get; set; }
    }
}
