using System.Collections.Generic;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.InformationRequest.SymbolListRequest
{
    /// <summary>
    /// Symbol list request
    /// </summary>
    [ProtoContract]
    public class SymbolListRequest
    {
        /// <summary>
        /// Category IDs
        /// </summary>
        [ProtoMember(1)]
        public List<string> CategoryIds { get; set; }

        /// <summary>
        /// Depth
        /// </summary>
        [ProtoMember(2)]
        public uint Depth { get; set; }

        /// <summary>
        /// Parent symbol ID
        /// </summary>
        [ProtoMember(3)]
        public string ParentSymbolId { get; set; }
    }
}
