using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Logoff
{
    /// <summary>
    /// Logoff message
    /// </summary>
    [ProtoContract]
    public class Logoff
    {
        /// <summary>
        /// Text message
        /// </summary>
        [ProtoMember(1)]
        public string TextMessage { get; set; }
    }
}
