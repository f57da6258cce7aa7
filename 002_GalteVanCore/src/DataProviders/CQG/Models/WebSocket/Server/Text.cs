/*
 * Protobuf-net contract for localisable text: a key, a plain message text, a format string and its
 * list of string parameters.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;

[ProtoContract]
public class Text
{
    [ProtoMember(1)]
    public string Key { get; set; }
    [ProtoMember(2)]
    public string MessageText { get; set; }
    [ProtoMember(3)]
    public string Format { get; set; }
    [ProtoMember(4)]
    public List<string> Param { get; set; }
}
