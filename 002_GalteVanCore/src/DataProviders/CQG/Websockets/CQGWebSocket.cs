/*
 * WebSocketSharp socket tagged with a fresh random Guid, which serves as its key in
 * ActiveWebSockets.
 */
using WebSocketSharp;

namespace GalteVan.Core.DataProviders.CQG.Websockets;

public class CQGWebSocket : WebSocket
{
    public Guid Id;

    public CQGWebSocket(string url, params string[] protocols) : base(url, protocols)
    {
        Id = Guid.NewGuid();
    }
}
