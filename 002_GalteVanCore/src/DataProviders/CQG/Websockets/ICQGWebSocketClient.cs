/*
 * Declares the CQG WebSocket client: CreateWebSocket takes a ServerMsg handler and an error
 * handler and returns a Guid id for the socket.
 */
using System;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket;

namespace GalteVan.Core.DataProviders.CQG.Websockets;

/// <summary>
/// The class constraint, unlike the Binance handler's, lets Exception serve as handler data.
/// </summary>
public delegate void CQGWebSocketMessageHandler<in T>(T data)
    where T : class;

public interface ICQGWebSocketClient
{
    Guid CreateWebSocket(CQGWebSocketMessageHandler<ServerMsg> messageEventHandler, CQGWebSocketMessageHandler<Exception> errorHandler);

    void CloseWebSocketInstance(Guid id, bool fromError = false);
}
