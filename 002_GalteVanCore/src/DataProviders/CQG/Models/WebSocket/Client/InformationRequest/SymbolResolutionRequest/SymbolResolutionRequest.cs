using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.InformationRequest.SymbolResolutionRequest
{
    /// <summary>
    /// Symbol resolution request
    /// </summary>
    [ProtoContract]
    public class SymbolResolutionRequest
    {
        /// <summary>
        /// Symbol
        /// </summary>
        [ProtoMember(1)]
        public string Symbol { get; set; }
    }
}
