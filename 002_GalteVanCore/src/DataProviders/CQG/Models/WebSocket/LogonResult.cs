/*
 * Protobuf-net contract for the reply to a logon, carrying a ResultCode, a session token, protocol
 * version numbers, user id, server time and inactivity timeout.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket
{
    [ProtoContract]
    public class LogonResult
    {
        [ProtoMember(1)]
        public ResultCode ResultCode { get; set; }
        [ProtoMember(2)]
        public string BaseTime { get; set; }
        [ProtoMember(3)]
        public string SessionToken { get; set; }
        [ProtoMember(4)]
        public string TextMessage { get; set; }
        [ProtoMember(5)]
        public string RedirectUrl { get; set; }
        /// <summary>
        /// ProtocolVersionMinor is field 6 and ProtocolVersionMajor is field 7, so match them by
        /// number, not by position.
        /// </summary>
        [ProtoMember(6)]
        public uint ProtocolVersionMinor { get; set; }
        [ProtoMember(7)]
        public uint ProtocolVersionMajor { get; set; }
        [ProtoMember(8)]
        public uint UserId { get; set; }
        [ProtoMember(9)]
        public long ServerTime { get; set; }
        [ProtoMember(10)]
        public uint InactivityTimeout { get; set; }
    }
}
