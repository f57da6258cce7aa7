/*
 * Adds disposal to the shared CQG WebSocket client. Dispose closes every socket in AllSockets that
 * is still alive with a normal close code. It then replaces AllSockets and ActiveWebSockets with
 * new empty collections; Dispose(false) does nothing.
 */
using GalteVan.Core.DataProviders.Interfaces;
using WebSocketSharp;

namespace GalteVan.Core.DataProviders.CQG.Websockets;

public class DisposableCQGWebSocketClient : AbstractCQGWebSocketClient, IDisposable, ICQGWebSocketClient
{
    public DisposableCQGWebSocketClient(IDataProviderClient dataProviderClient) : base(dataProviderClient)
    {
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing)
        {
            return;
        }

        AllSockets.ForEach(ws =>
        {
            if (ws.IsAlive)
            {
                ws.Close(CloseStatusCode.Normal);
            }
        });

        AllSockets = new List<CQGWebSocket>();
        ActiveWebSockets = new Dictionary<Guid, CQGWebSocket>();
    }
}
