/*
 * Protobuf-net contract for a message meant for the user: a MessageType, source, subject, body
 * text and an expiration time held as a long.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;

[ProtoContract]
public class UserMessage
{
    [ProtoMember(1)]
    public MessageType MessageType { get; set; }
    [ProtoMember(2)]
    public string Source { get; set; }
    [ProtoMember(3)]
    public string Subject { get; set; }
    [ProtoMember(4)]
    public string Text { get; set; }
    [ProtoMember(5)]
    public long EpirationUtcTime { get; set; }
}
