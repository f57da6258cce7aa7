using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.ContractMetadataRequest
{
    /// <summary>
    /// Contract metadata request
    /// </summary>
    [ProtoContract]
    public class ContractMetadataRequest
    {
        /// <summary>
        /// Contract ID
        /// </summary>
        [ProtoMember(1)]
        public uint ContractId { get; set; }
    }
}
