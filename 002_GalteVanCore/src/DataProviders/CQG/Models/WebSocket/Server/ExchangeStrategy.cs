/*
 * Protobuf-net contract carrying a single requested type string at field 1.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server
{
    [ProtoContract]
    public class ExchangeStrategy
    {
        [ProtoMember(1)]
        public string RequestedCqgType { get; set; }
    }
}
