/*
 * Protobuf-net wrapper holding one ContractMetadata, used as field 27 of InformationReport.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server
{
    [ProtoContract]
    public class ContractMetadataReport
    {
        [ProtoMember(1)]
        public ContractMetadata ContractMetadata { get; set; }
    }
}
