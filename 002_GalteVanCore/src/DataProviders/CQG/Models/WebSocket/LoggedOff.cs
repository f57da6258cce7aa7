/*
 * Protobuf-net contract for a logoff notice: a LogoffReason from the shared models plus an
 * optional text message and redirect URL.
 */
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket
{
    [ProtoContract]
    public class LoggedOff
    {
        [ProtoMember(1)]
        public LogoffReason LogoffReason { get; set; }
        [ProtoMember(2)]
        public string TextMessage { get; set; }
        [ProtoMember(3)]
        public string RedirectUrl { get; set; }
    }
}
