using GalteVan.Core.DataProviders.CQG.Models.WebSocket;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client;
using GalteVan.Core.DataProviders.Interfaces;
using ProtoBuf;
using WebSocketSharp;

namespace GalteVan.Core.DataProviders.CQG.Websockets;

/// <summary>
/// The WebSocket sessions of one CQG client. Each socket sends ClientMsg and receives ServerMsg,
/// both as protobuf binary frames. The server is the client's ServerName when it has one, else
/// CQG's own: the demo (simulated) server in test mode, the production server otherwise.
/// </summary>
public abstract class AbstractCQGWebSocketClient
{
    private const string DemoServerAddress = "wss://demoapi.cqg.com:443";

    private const string ServerAddress = "wss://api.cqg.com:443";

    /// <summary>
    /// Set while the thread runs the handler of a received message.
    /// </summary>
    [ThreadStatic]
    private static bool _inMessageHandler;

    private readonly IDataProviderClient _dataProviderClient;

    protected AbstractCQGWebSocketClient(IDataProviderClient dataProviderClient)
    {
        _dataProviderClient = dataProviderClient;
    }

    /// <summary>
    /// Every socket made, open or not.
    /// </summary>
    public List<CQGWebSocket> AllSockets { get; set; } = new List<CQGWebSocket>();

    /// <summary>
    /// The sockets that are open, by id.
    /// </summary>
    public Dictionary<Guid, CQGWebSocket> ActiveWebSockets { get; set; } = new Dictionary<Guid, CQGWebSocket>();

    private string Address => string.IsNullOrWhiteSpace(_dataProviderClient.ServerName)
        ? _dataProviderClient.IsTestMode ? DemoServerAddress : ServerAddress
        : _dataProviderClient.ServerName;

    /// <summary>
    /// Opens a socket to the server and returns its id. Each binary frame is decoded as a ServerMsg
    /// and handed to messageEventHandler; a frame that does not decode, and a socket error, go to
    /// errorHandler. Throws when the socket does not open.
    /// </summary>
    public Guid CreateWebSocket(CQGWebSocketMessageHandler<ServerMsg> messageEventHandler, CQGWebSocketMessageHandler<Exception> errorHandler)
    {
        var webSocket = new CQGWebSocket(Address);
        webSocket.OnMessage += (sender, e) =>
        {
            if (!e.IsBinary)
                return;

            ServerMsg message;
            try
            {
                message = Serializer.Deserialize<ServerMsg>(new MemoryStream(e.RawData));
            }
            catch (Exception exception)
            {
                errorHandler(exception);
                return;
            }

            _inMessageHandler = true;
            try
            {
                messageEventHandler(message);
            }
            finally
            {
                _inMessageHandler = false;
            }
        };
        AllSockets.Add(webSocket);

        webSocket.Connect();
        if (webSocket.ReadyState != WebSocketState.Open)
            throw new InvalidOperationException($"Can`t connect to the CQG server {Address}.");

        // Errors and the close are listened to only once the socket is open, so a failed connect
        // reaches the caller as the exception above.
        webSocket.OnError += (sender, e) => errorHandler(e.Exception ?? new Exception(e.Message));
        webSocket.OnClose += (sender, e) => CloseWebSocketInstance(webSocket.Id, true);
        ActiveWebSockets.Add(webSocket.Id, webSocket);
        return webSocket.Id;
    }

    /// <summary>
    /// Sends the message as one binary frame. From the handler of a received message the send is
    /// made on a worker thread, so a handler that goes on to wait for the reply gives back the
    /// thread that delivers it; anywhere else it is made on the calling thread, so a caller that
    /// blocks on the returned task holds no thread the send needs.
    /// </summary>
    public Task SendMessage(Guid id, ClientMsg message)
    {
        if (!ActiveWebSockets.TryGetValue(id, out var webSocket) || webSocket.ReadyState != WebSocketState.Open)
            throw new InvalidOperationException("The CQG connection is closed.");

        using var stream = new MemoryStream();
        Serializer.Serialize(stream, message);
        var frame = stream.ToArray();
        if (_inMessageHandler)
            return Task.Run(() => webSocket.Send(frame));

        webSocket.Send(frame);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Forgets the socket; one that closed on its own (fromError) is not closed again.
    /// </summary>
    public void CloseWebSocketInstance(Guid id, bool fromError = false)
    {
        if (!ActiveWebSockets.Remove(id, out var webSocket) || fromError)
            return;

        webSocket.Close(CloseStatusCode.Normal);
    }
}
