/*
 * Protobuf-net contract returning the required ContractMetadata that a symbol resolved to, plus a
 * deleted flag.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server
{
    [ProtoContract]
    public class SymbolResolutionReport
    {
        [ProtoMember(1, IsRequired = true)]
        public ContractMetadata ContractMetadata { get; set; }
        [ProtoMember(2)]
        public bool Deleted { get; set; }
    }
}
