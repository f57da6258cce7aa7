using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Binance.Enums;
using GalteVan.Core.DataProviders.Binance.Models.WebSocket;
using GalteVan.Core.DataProviders.Binance.Models.WebSocket.Interfaces;
using Newtonsoft.Json;

namespace GalteVan.Core.DataProviders.Binance.Websockets
{
    /// <summary>
    /// Opens one raw Binance stream per connect call (wss://host/ws/&lt;stream&gt;) and hands every
    /// message, read as the handler's type, to the handler on the socket's own task. A socket ends
    /// when it is closed by id, when the server closes it, or on an error, which is logged. The
    /// host is the one of its client's server (empty: Binance's own), read at each connect call.
    /// </summary>
    public class BinanceWebSocketClient : IBinanceWebSocketClient
    {
        private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _sockets = new();
        private readonly Func<string> _serverName;

        public BinanceWebSocketClient(Func<string> serverName)
        {
            _serverName = serverName;
        }

        public Guid ConnectToKlineWebSocket(MarketType mt, string symbol, bool isTestMode, KlineInterval interval,
            BinanceWebSocketMessageHandler<BinanceKlineData> messageEventHandler, bool useBinanceUS = false)
        {
            return Open(BinanceEndpoints.MarketData.KlineStream(mt, symbol, interval, isTestMode, useBinanceUS, _serverName()), messageEventHandler);
        }

        public Guid ConnectToDepthWebSocket(string symbol, BinanceWebSocketMessageHandler<BinanceDepthData> messageEventHandler)
        {
            return Open(BinanceEndpoints.MarketData.DepthStream(symbol, _serverName()), messageEventHandler);
        }

        public Guid ConnectToTradesWebSocket(MarketType mt, string symbol, bool isTestMode,
            BinanceWebSocketMessageHandler<BinanceAggregateTradeData> messageEventHandler, bool useBinanceUS = false)
        {
            return Open(BinanceEndpoints.MarketData.AggregateTradeStream(mt, symbol, isTestMode, useBinanceUS, _serverName()), messageEventHandler);
        }

        /// <summary>
        /// The connection keeps no account and routes no orders, so it has no user-data stream.
        /// </summary>
        public Task<Guid> ConnectToUserDataWebSocket(MarketType mt, UserDataWebSocketMessages userDataMessageHandlers,
            UserDataFuturesWebSocketMessages userDataFuturesMessageHandlers, bool isTestMode)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Stops the socket's task, which drops the connection; an unknown or ended id is ignored.
        /// </summary>
        public void CloseWebSocketInstance(Guid id, bool fromError = false)
        {
            if (_sockets.TryRemove(id, out var cancellation))
            {
                cancellation.Cancel();
            }
        }

        private Guid Open<T>(Uri address, BinanceWebSocketMessageHandler<T> handler) where T : IWebSocketResponse
        {
            var id = Guid.NewGuid();
            var cancellation = new CancellationTokenSource();
            _sockets[id] = cancellation;
            _ = Task.Run(() => Receive(id, address, handler, cancellation.Token));
            return id;
        }

        private async Task Receive<T>(Guid id, Uri address, BinanceWebSocketMessageHandler<T> handler, CancellationToken token)
            where T : IWebSocketResponse
        {
            using var socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(address, token);
                var buffer = new byte[8192];
                using var message = new MemoryStream();
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;

                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;

                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    handler(JsonConvert.DeserializeObject<T>(text));
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Closed by CloseWebSocketInstance.
            }
            catch (Exception ex)
            {
                LogController.Print("Binance stream " + address + " failed: " + ex.Message, true);
            }
            finally
            {
                _sockets.TryRemove(id, out _);
            }
        }
    }
}
