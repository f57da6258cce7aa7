using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.InformationRequest
{
    /// <summary>
    /// Information request container
    /// </summary>
    [ProtoContract]
    public class InformationRequest
    {
        /// <summary>
        /// Request ID
        /// </summary>
        [ProtoMember(1, IsRequired = true)]
        public uint Id { get; set; }

        /// <summary>
        /// Subscribe flag
        /// </summary>
        [ProtoMember(2)]
        public bool Subscribe { get; set; }

        /// <summary>
        /// Symbol resolution request
        /// </summary>
        [ProtoMember(4)]
        public SymbolResolutionRequest.SymbolResolutionRequest SymbolResolutionRequest { get; set; }

        /// <summary>
        /// Symbol list request
        /// </summary>
        [ProtoMember(22)]
        public SymbolListRequest.SymbolListRequest SymbolListRequest { get; set; }

        /// <summary>
        /// Contract metadata request
        /// </summary>
        [ProtoMember(25)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.ContractMetadataRequest.ContractMetadataRequest ContractMetadataRequest { get; set; }
    }
}
