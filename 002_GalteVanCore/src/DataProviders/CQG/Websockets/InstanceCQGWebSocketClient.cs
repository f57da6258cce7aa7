/*
 * Variant of the shared CQG WebSocket client without IDisposable, so it has no Dispose that closes
 * its sockets.
 */
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.CQG.Websockets;

public class InstanceCQGWebSocketClient : AbstractCQGWebSocketClient, ICQGWebSocketClient
{
    public InstanceCQGWebSocketClient(IDataProviderClient dataProviderClient) : base(dataProviderClient)
    {
    }
}
