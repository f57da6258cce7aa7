/*
 * Keeps live KuCoin WebSocket subscriptions for trades, tickers, futures mark and index prices,
 * klines, order-book depth and private topics, and turns their JSON pushes into the program's
 * candle, quote and depth objects. Each connect call first asks KuCoin's REST bullet endpoint for
 * a token and a server, then opens a socket and starts a receive loop. It then waits for the
 * welcome message, sends a subscribe request and waits for its ack, and only then starts a ping
 * timer; transient failures get up to three tries in all. Open sockets live in one dictionary
 * under one lock, and trade handlers in a second dictionary under another lock. Sockets that fail,
 * miss a pong or get an error message are closed and reported through WebSocketClosedUnexpectedly,
 * while deliberate closes send an unsubscribe first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.MarketDepth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Kucoin.Websockets
{
    /// <summary>
    /// KuCoin WebSocket client pre real-time trades
    /// </summary>
    public sealed class KucoinWebSocketClient : IDisposable
    {
        /// <summary>
        /// Total tries per connect, not extra retries: the retry wrappers make at most 3 tries,
        /// with two delays between them.
        /// </summary>
        private const int ConnectRetryCount = 3;
        /// <summary>
        /// Ping period used when the server reports an interval of 5000 ms or less.
        /// </summary>
        private const int DefaultPingIntervalMs = 20000;

        /// <summary>
        /// Holds every socket whose ConnectAsync finished and that is not closed yet, keyed by its
        /// own Id, and is read and written only under _socketLock. Taking an Id out of this map is
        /// what makes a close happen once: the first CloseWebSocketInstance for an Id removes it,
        /// and later calls find nothing.
        /// </summary>
        private readonly Dictionary<Guid, KucoinWebSocket> _activeWebSockets = new();
        /// <summary>
        /// Trade handlers keyed by GetTradeKey, so market Futures and symbol "X" give "Futures:X";
        /// this map is guarded by _callbackLock. The key is case-sensitive, while
        /// UnsubscribeFromTrades matches socket symbols ignoring case.
        /// </summary>
        private readonly Dictionary<string, List<Action<string, IEnumerable<ICandle>>>> _tradeCallbacks = new();
        private readonly object _callbackLock = new();
        private readonly object _socketLock = new();
        private readonly int _apiKeyVersion;
        private readonly HttpClient _httpClient;
        private readonly string _futuresBaseUrl;
        /// <summary>
        /// Cancelled by Dispose. It aborts pending token requests and retry delays, and once set it
        /// makes IsTransientConnectionFailure return false, so the retry loops stop.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCancellation = new();
        private readonly string _spotBaseUrl;
        /// <summary>
        /// Used only to stamp private token requests, so the signed KC-API-TIMESTAMP can come from
        /// a clock supplied by the caller.
        /// </summary>
        private readonly Func<long> _unixTimeMillisecondsProvider;
        /// <summary>
        /// Set once by Dispose, and checked before each connection try and in the retry filter.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Raised only for closes with fromError set: a receive loop that ended, a server error
        /// message, a pong timeout or a failed ping. The arguments carry the socket's market,
        /// symbol, topic, channel, depth and interval, so a listener can open an equivalent socket.
        /// </summary>
        public event Action<KucoinWebSocketClosedEventArgs> WebSocketClosedUnexpectedly;

        /// <summary>
        /// Rejects any key version other than 2 or 3 before anything else is built. The HttpClient
        /// gets a 30 s timeout; a request that runs past it surfaces as TaskCanceledException,
        /// which the retry filter counts as transient.
        /// </summary>
        public KucoinWebSocketClient(bool useSandbox = false, int apiKeyVersion = 3, Func<long> unixTimeMillisecondsProvider = null, string serverName = null)
        {
            if (apiKeyVersion is not (2 or 3))
                throw new ArgumentOutOfRangeException(nameof(apiKeyVersion), "KuCoin API key version must be 2 or 3.");
            // A server name replaces both KuCoin hosts for the token requests.
            _spotBaseUrl = serverName ?? (useSandbox ? "https://openapi-sandbox.kucoin.com" : "https://api.kucoin.com");
            _futuresBaseUrl = serverName ?? (useSandbox ? "https://api-sandbox-futures.kucoin.com" : "https://api-futures.kucoin.com");
            _apiKeyVersion = apiKeyVersion;
            // The default clock is the system UTC time in Unix milliseconds.
            _unixTimeMillisecondsProvider = unixTimeMillisecondsProvider ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        /// <summary>
        /// Builds, but does not send, a signed POST to the private bullet endpoint of the spot or
        /// futures host. The signed path must equal the URL path used here, and the body is signed
        /// as an empty string because the request carries none. The caller owns and disposes the
        /// returned message.
        /// </summary>
        internal HttpRequestMessage CreatePrivateTokenRequest(KucoinMarketType marketType,
                string apiKey,
                string secretKey,
                string passphrase)
        {
            var baseUrl = marketType == KucoinMarketType.Futures
                               ? _futuresBaseUrl
                               : _spotBaseUrl;
            // Invariant culture keeps the millisecond count as plain digits, and the header and
            // the signature must agree on that exact text.
            var timestamp = _unixTimeMillisecondsProvider().ToString(CultureInfo.InvariantCulture);
            var request = new HttpRequestMessage(
                HttpMethod.Post,
                baseUrl + "/api/v1/bullet-private");

            AddAuthenticationHeaders(
                request,
                "POST",
                "/api/v1/bullet-private",
                timestamp,
                string.Empty,
                apiKey,
                secretKey,
                passphrase,
                _apiKeyVersion);
            return request;
        }

        /// <summary>
        /// Ziska WebSocket token a server info
        /// </summary>
        private async Task<WebSocketTokenResponse> GetPublicToken(KucoinMarketType marketType)
        {
            // Uses the same host choice as the private request, but sends no authentication.
            var baseUrl = marketType == KucoinMarketType.Futures
                               ? _futuresBaseUrl
                               : _spotBaseUrl;
            var url = $"{baseUrl}/api/v1/bullet-public";

            // The POST has no body. Both calls take the lifetime token, so Dispose aborts a
            // pending request.
            using var response = await _httpClient.PostAsync(url, null, _lifetimeCancellation.Token).ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(_lifetimeCancellation.Token).ConfigureAwait(false);
            // The body is read first, but a non-2xx status still throws HttpRequestException. Its
            // status code then decides in IsTransientConnectionFailure whether to try again: 408,
            // 425, 429 and 5xx are retried.
            response.EnsureSuccessStatusCode();

            JObject json = JObject.Parse(content);
            var code = json["code"]?.ToString();
            // A missing code is accepted. Any code other than "200000" becomes an exception
            // carrying the server's msg, and because that InvalidOperationException has no
            // TimeoutException inside, it ends the retries at once.
            if (!string.IsNullOrEmpty(code) && code != "200000")
                throw new InvalidOperationException($"KuCoin WebSocket token error {code}: {json["msg"]?.ToString() ?? "request rejected"}");

            // Returns null when "data" is absent, and the connect core then fails with its
            // server-information error.
            return json["data"]?.ToObject<WebSocketTokenResponse>();
        }

        /// <summary>
        /// Handles the response the same way as GetPublicToken, for a signed request built by
        /// CreatePrivateTokenRequest; the using disposes the request after sending.
        /// </summary>
        private async Task<WebSocketTokenResponse> GetPrivateToken(
                KucoinMarketType marketType,
                string apiKey,
                string secretKey,
                string passphrase)
        {
            using var request = CreatePrivateTokenRequest(
                marketType,
                apiKey,
                secretKey,
                passphrase);
            using var response = await _httpClient.SendAsync(
                    request,
                    _lifetimeCancellation.Token)
                .ConfigureAwait(false);
            var content = await response.Content.ReadAsStringAsync(
                    _lifetimeCancellation.Token)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var json = JObject.Parse(content);
            var code = json["code"]?.ToString();
            if (!string.IsNullOrEmpty(code) && code != "200000")
            {
                throw new InvalidOperationException(
                    $"KuCoin private WebSocket token error {code}: {json["msg"]?.ToString() ?? "request rejected"}");
            }

            return json["data"]?.ToObject<WebSocketTokenResponse>();
        }

        /// <summary>
        /// Checks topic and handler up front, so bad arguments never enter the retry loop.
        /// </summary>
        public async Task<Guid> ConnectToPrivateWebSocket(
                KucoinMarketType marketType,
                string topic,
                string apiKey,
                string secretKey,
                string passphrase,
                Action<string, JToken> messageHandler)
        {
            if (string.IsNullOrWhiteSpace(topic)) throw new ArgumentNullException(nameof(topic));
            if (messageHandler == null) throw new ArgumentNullException(nameof(messageHandler));

            Exception lastException = null;
            // Each try runs the whole token, connect and subscribe sequence from scratch. The
            // first catch applies only while tries remain and the failure looks transient: it logs
            // and waits 350 ms after try 1 and 700 ms after try 2. Any other failure, including a
            // transient one on the third try, is kept and breaks out, and the final throw wraps it
            // as InnerException.
            for (var attempt = 1; attempt <= ConnectRetryCount; attempt++)
            {
                try
                {
                    return await ConnectToPrivateWebSocketCore(
                            marketType,
                            topic,
                            apiKey,
                            secretKey,
                            passphrase,
                            messageHandler)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (attempt < ConnectRetryCount && IsTransientConnectionFailure(ex))
                {
                    lastException = ex;
                    LogController.PrintDebug($"[KUCOIN-PRIVATE-WS] Subscribe attempt {attempt}/{ConnectRetryCount} failed for {topic}: {ex.Message}");
                    await DelayBeforeRetryAsync(attempt).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                        lastException = ex;
                        break;
                }
            }

            throw new InvalidOperationException($"KuCoin private WebSocket subscription failed for {topic}.", lastException);
        }

        /// <summary>
        /// The private form of the connect sequence. Apart from the signed token request and
        /// privateChannel always being true in the subscribe message, its steps match
        /// ConnectToDataWebSocketCore.
        /// </summary>
        private async Task<Guid> ConnectToPrivateWebSocketCore(
                KucoinMarketType marketType,
                string topic,
                string apiKey,
                string secretKey,
                string passphrase,
                Action<string, JToken> messageHandler)
        {
            ThrowIfDisposed();

            var tokenData = await GetPrivateToken(
                        marketType,
                        apiKey,
                        secretKey,
                        passphrase)
                    .ConfigureAwait(false);
            if (tokenData?.InstanceServers == null || tokenData.InstanceServers.Length == 0)
                throw new InvalidOperationException("Failed to get KuCoin private WebSocket server information.");

            // Only the first instance server is used; its endpoint, ping interval and ping timeout
            // drive the rest of the connection.
            var server = tokenData.InstanceServers[0];
            if (string.IsNullOrWhiteSpace(server.Endpoint) || string.IsNullOrWhiteSpace(tokenData.Token))
                throw new InvalidOperationException("KuCoin private WebSocket server response is missing endpoint or token.");

            // connectId has three roles: query parameter of the socket URL, id of the subscribe
            // request, and the value ProcessMessage matches acks against.
            var connectId = Guid.NewGuid().ToString("N");
            var url = $"{server.Endpoint}?token={tokenData.Token}&connectId={connectId}";

            // Created before the try so the catch can remove and dispose it when any later step
            // fails.
            var websocket = new KucoinWebSocket(marketType, topic, true, messageHandler);
            try
            {
                LogController.PrintDebug($"[KUCOIN-PRIVATE-WS] Connecting to {server.Endpoint} ({marketType}).");

                await websocket.Socket.ConnectAsync(new Uri(url), websocket.Cancellation.Token).ConfigureAwait(false);
                // The socket is registered before the receive loop starts, because the loop's
                // finally closes it through CloseWebSocketInstance, which acts only on registered
                // Ids.
                lock (_socketLock)
                {
                    _activeWebSockets[websocket.Id] = websocket;
                }
                websocket.ReceiveTask = Task.Run(() => ReceiveLoop(websocket), websocket.Cancellation.Token);

                // Waits for the welcome the server pushes. The timeout is the server's ping
                // timeout, or 10 s if that is not positive, and an "error" message fails this wait
                // through the exception ProcessMessage sets.
                await WaitForControlMessageAsync(
                        websocket.WelcomeReceived.Task,
                        server.PingTimeout,
                        websocket.Cancellation.Token,
                        "welcome")
                    .ConfigureAwait(false);

                var subscribeMessage = new
                {
                    id = connectId,
                    type = "subscribe",
                    topic = websocket.Topic,
                    privateChannel = true,
                    response = true
                };

                // Set before sending, so that the ack carrying this id, and no other, completes
                // SubscriptionAcknowledged.
                websocket.SubscriptionRequestId = connectId;
                LogController.PrintDebug($"[KUCOIN-PRIVATE-WS] Subscribing to {websocket.Topic}");
                await SendJsonAsync(websocket, subscribeMessage, websocket.Cancellation.Token).ConfigureAwait(false);
                await WaitForControlMessageAsync(
                        websocket.SubscriptionAcknowledged.Task,
                        server.PingTimeout,
                        websocket.Cancellation.Token,
                        "subscription acknowledgement")
                    .ConfigureAwait(false);

                // Pinging starts only after the ack, so a failed subscribe never leaves a timer
                // running.
                StartPingTimer(websocket, server.PingInterval, server.PingTimeout);
                LogController.PrintDebug($"[KUCOIN-PRIVATE-WS] Private subscription started for {topic}");

                return websocket.Id;
            }
            catch
            {
                // If an error message already closed this socket, RemoveActiveWebSocket returns
                // null here, and only the dispose and the rethrow take effect.
                RemoveActiveWebSocket(websocket.Id);
                websocket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Pripojenie k trade WebSocket
        /// </summary>
        public async Task<Guid> ConnectToTradesWebSocket(
                KucoinMarketType marketType,
                string symbol,
                Action<string, IEnumerable<ICandle>> messageHandler)
        {
            // Same retry scheme as the private connect; only the core method called and the log
            // prefix differ.
            Exception lastException = null;
            for (var attempt = 1; attempt <= ConnectRetryCount; attempt++)
            {
                try
                {
                    return await ConnectToTradesWebSocketCore(marketType, symbol, messageHandler).ConfigureAwait(false);
                }
                catch (Exception ex) when (attempt < ConnectRetryCount && IsTransientConnectionFailure(ex))
                {
                    lastException = ex;
                    LogController.PrintDebug($"[KUCOIN-WS] Subscribe attempt {attempt}/{ConnectRetryCount} failed for {symbol}: {ex.Message}");
                    await DelayBeforeRetryAsync(attempt).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    break;
                }
            }

            throw new InvalidOperationException($"KuCoin WebSocket subscription failed for {symbol}.", lastException);
        }

        /// <summary>
        /// Opens a ticker socket on the generic data path with depth 0. Each push goes through
        /// ParseTickerQuote and reaches the handler only when parsing gives a quote.
        /// </summary>
        public Task<Guid> ConnectToTickerWebSocket(
                KucoinMarketType marketType,
                string symbol,
                Action<string, KucoinTickerQuote> messageHandler)
        {
            if (messageHandler == null) throw new ArgumentNullException(nameof(messageHandler));
            return ConnectToDataWebSocket(
                    marketType,
                    symbol,
                    KucoinWebSocketChannel.Ticker,
                    depth: 0,
                    (callbackSymbol, data) =>
                    {
                        var quote = ParseTickerQuote(callbackSymbol, data);
                        if (quote != null) messageHandler(callbackSymbol, quote);
                    });
        }

        /// <summary>
        /// Always uses the futures host and the Instrument channel. ParseReferencePriceQuote drops
        /// pushes that have neither a positive mark price nor a positive index price.
        /// </summary>
        public Task<Guid> ConnectToInstrumentWebSocket(
                string symbol,
                Action<string, KucoinReferencePriceQuote> messageHandler)
        {
            if (messageHandler == null) throw new ArgumentNullException(nameof(messageHandler));
            return ConnectToDataWebSocket(
                    KucoinMarketType.Futures,
                    symbol,
                    KucoinWebSocketChannel.Instrument,
                    depth: 0,
                    (callbackSymbol, data) =>
                    {
                        var quote = ParseReferencePriceQuote(callbackSymbol, data);
                        if (quote != null) messageHandler(callbackSymbol, quote);
                    });
        }

        public Task<Guid> ConnectToKlineWebSocket(
                KucoinMarketType marketType,
                string symbol,
                string intervalType,
                TimeSpan interval,
                Action<string, IEnumerable<ICandle>> messageHandler)
        {
            if (messageHandler == null) throw new ArgumentNullException(nameof(messageHandler));
            // A zero or negative interval falls back to one minute, so TimeSpan.Zero gives a
            // computed close of open plus 60 s whenever a push has no usable close time.
            var safeInterval = interval <= TimeSpan.Zero ? TimeSpan.FromMinutes(1) : interval;
            return ConnectToDataWebSocket(
                    marketType,
                    symbol,
                    KucoinWebSocketChannel.Klines,
                    depth: 0,
                    (callbackSymbol, data) =>
                    {
                        // calendarMonth is true when intervalType contains "month" in any case; a
                        // null intervalType gives null >= 0, which is false. intervalType is also
                        // passed down to the socket itself.
                        var candle = ParseKlineCandle(
                                callbackSymbol,
                                data,
                                safeInterval,
                                marketType,
                                intervalType?.IndexOf("month", StringComparison.OrdinalIgnoreCase) >= 0);
                        // Each push becomes a one-element batch.
                        if (candle != null) messageHandler(callbackSymbol, new[] { candle });
                    },
                    intervalType);
        }

        public Task<Guid> ConnectToDepthWebSocket(
                KucoinMarketType marketType,
                string symbol,
                int depth,
                Action<string, MarketDepthSnapshot> messageHandler)
        {
            if (messageHandler == null) throw new ArgumentNullException(nameof(messageHandler));
            return ConnectToDataWebSocket(
                    marketType,
                    symbol,
                    KucoinWebSocketChannel.Depth,
                    depth,
                    (callbackSymbol, data) =>
                    {
                        // depth is used twice: it goes to the socket and it caps the levels kept
                        // per side. Only snapshots with HasDepth reach the handler.
                        var snapshot = ParseDepthSnapshot(callbackSymbol, data, depth);
                        if (snapshot?.HasDepth == true) messageHandler(callbackSymbol, snapshot);
                    });
        }

        /// <summary>
        /// Retry wrapper for every public channel other than trades; it behaves the same as the
        /// trade wrapper.
        /// </summary>
        private async Task<Guid> ConnectToDataWebSocket(
                KucoinMarketType marketType,
                string symbol,
                KucoinWebSocketChannel channel,
                int depth,
                Action<string, JToken> messageHandler,
                string intervalType = null)
        {
            Exception lastException = null;
            for (var attempt = 1; attempt <= ConnectRetryCount; attempt++)
            {
                try
                {
                    return await ConnectToDataWebSocketCore(
                        marketType,
                        symbol,
                        channel,
                        depth,
                        messageHandler,
                        intervalType).ConfigureAwait(false);
                }
                catch (Exception ex) when (attempt < ConnectRetryCount && IsTransientConnectionFailure(ex))
                {
                    lastException = ex;
                    LogController.PrintDebug($"[KUCOIN-WS] Subscribe attempt {attempt}/{ConnectRetryCount} failed for {symbol}: {ex.Message}");
                    await DelayBeforeRetryAsync(attempt).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    break;
                }
            }

            throw new InvalidOperationException($"KuCoin WebSocket subscription failed for {symbol}.", lastException);
        }

        private async Task<Guid> ConnectToDataWebSocketCore(
                KucoinMarketType marketType,
                string symbol,
                KucoinWebSocketChannel channel,
                int depth,
                Action<string, JToken> messageHandler,
                string intervalType = null)
        {
            ThrowIfDisposed();

            var tokenData = await GetPublicToken(marketType).ConfigureAwait(false);
            if (tokenData?.InstanceServers == null || tokenData.InstanceServers.Length == 0)
                throw new InvalidOperationException("Failed to get KuCoin WebSocket server information.");

            var server = tokenData.InstanceServers[0];
            if (string.IsNullOrWhiteSpace(server.Endpoint) || string.IsNullOrWhiteSpace(tokenData.Token))
                throw new InvalidOperationException("KuCoin WebSocket server response is missing endpoint or token.");

            var connectId = Guid.NewGuid().ToString("N");
            var url = $"{server.Endpoint}?token={tokenData.Token}&connectId={connectId}";

            // Unlike the trade constructor, this one takes a channel, a depth, a JToken handler
            // and an interval; ProcessMessage routes messages by whether DataHandler is set.
            var websocket = new KucoinWebSocket(marketType, symbol, channel, depth, messageHandler, intervalType);
            try
            {
                LogController.PrintDebug($"[KUCOIN-WS] Connecting to {server.Endpoint} ({marketType}, {channel}).");

                await websocket.Socket.ConnectAsync(new Uri(url), websocket.Cancellation.Token).ConfigureAwait(false);
                lock (_socketLock)
                {
                    _activeWebSockets[websocket.Id] = websocket;
                }
                websocket.ReceiveTask = Task.Run(() => ReceiveLoop(websocket), websocket.Cancellation.Token);

                await WaitForControlMessageAsync(
                        websocket.WelcomeReceived.Task,
                        server.PingTimeout,
                        websocket.Cancellation.Token,
                        "welcome")
                    .ConfigureAwait(false);

                var subscribeMessage = new
                {
                    id = connectId,
                    type = "subscribe",
                    topic = websocket.Topic,
                    privateChannel = websocket.IsPrivateChannel,
                    response = true
                };

                websocket.SubscriptionRequestId = connectId;
                LogController.PrintDebug($"[KUCOIN-WS] Subscribing to {websocket.Topic}");
                await SendJsonAsync(websocket, subscribeMessage, websocket.Cancellation.Token).ConfigureAwait(false);
                await WaitForControlMessageAsync(
                        websocket.SubscriptionAcknowledged.Task,
                        server.PingTimeout,
                        websocket.Cancellation.Token,
                        "subscription acknowledgement")
                    .ConfigureAwait(false);

                StartPingTimer(websocket, server.PingInterval, server.PingTimeout);
                LogController.PrintDebug($"[KUCOIN-WS] {channel} WebSocket subscription started for {symbol}");

                return websocket.Id;
            }
            catch
            {
                RemoveActiveWebSocket(websocket.Id);
                websocket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The trade form of the connect sequence. Besides the shared steps it registers the
        /// handler in _tradeCallbacks, and its catch unregisters it again.
        /// </summary>
        private async Task<Guid> ConnectToTradesWebSocketCore(
                KucoinMarketType marketType,
                string symbol,
                Action<string, IEnumerable<ICandle>> messageHandler)
        {
                ThrowIfDisposed();

                var tokenData = await GetPublicToken(marketType).ConfigureAwait(false);
                if (tokenData?.InstanceServers == null || tokenData.InstanceServers.Length == 0)
                    throw new InvalidOperationException("Failed to get KuCoin WebSocket server information.");

                var server = tokenData.InstanceServers[0];
                if (string.IsNullOrWhiteSpace(server.Endpoint) || string.IsNullOrWhiteSpace(tokenData.Token))
                    throw new InvalidOperationException("KuCoin WebSocket server response is missing endpoint or token.");

                var connectId = Guid.NewGuid().ToString("N");
                var url = $"{server.Endpoint}?token={tokenData.Token}&connectId={connectId}";

                var websocket = new KucoinWebSocket(marketType, symbol, messageHandler);
                try
                {
                    LogController.PrintDebug($"[KUCOIN-WS] Connecting to {server.Endpoint} ({marketType}, trades).");

                    await websocket.Socket.ConnectAsync(new Uri(url), websocket.Cancellation.Token).ConfigureAwait(false);
                    lock (_socketLock)
                    {
                        _activeWebSockets[websocket.Id] = websocket;
                    }
                    // Registered after the socket is in the active map and before any message can
                    // arrive.
                    RegisterTradeCallback(websocket);
                    websocket.ReceiveTask = Task.Run(() => ReceiveLoop(websocket), websocket.Cancellation.Token);

                    await WaitForControlMessageAsync(
                            websocket.WelcomeReceived.Task,
                            server.PingTimeout,
                            websocket.Cancellation.Token,
                            "welcome")
                        .ConfigureAwait(false);

                    var subscribeMessage = new
                    {
                        id = connectId,
                        type = "subscribe",
                        topic = websocket.Topic,
                        privateChannel = websocket.IsPrivateChannel,
                        response = true
                    };

                    websocket.SubscriptionRequestId = connectId;
                    LogController.PrintDebug($"[KUCOIN-WS] Subscribing to {websocket.Topic}");
                    await SendJsonAsync(websocket, subscribeMessage, websocket.Cancellation.Token).ConfigureAwait(false);
                    await WaitForControlMessageAsync(
                            websocket.SubscriptionAcknowledged.Task,
                            server.PingTimeout,
                            websocket.Cancellation.Token,
                            "subscription acknowledgement")
                        .ConfigureAwait(false);

                    StartPingTimer(websocket, server.PingInterval, server.PingTimeout);
                    LogController.PrintDebug($"[KUCOIN-WS] WebSocket subscription started for {symbol}");

                    return websocket.Id;
                }
                catch
                {
                    // Unregistering here does nothing if the handler was never registered or was
                    // already removed by a close.
                    UnregisterTradeCallback(websocket);
                    RemoveActiveWebSocket(websocket.Id);
                    websocket.Dispose();
                    throw;
                }
        }

        /// <summary>
        /// Hlavny receive loop
        /// </summary>
        private async Task ReceiveLoop(KucoinWebSocket websocket)
        {
            // One 8 KB buffer per socket, reused for every frame; larger messages arrive as
            // several frames.
            var buffer = new byte[8192];

            try
            {
                // Runs until the socket's cancellation is requested or the socket leaves the Open
                // state, for example after a server close.
                while (!websocket.Cancellation.IsCancellationRequested && websocket.Socket.State == WebSocketState.Open)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult result;

                    // Frames are appended until EndOfMessage, so a message split across frames is
                    // decoded whole; a fresh MemoryStream for each message keeps messages apart.
                    do
                    {
                        result = await websocket.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), websocket.Cancellation.Token).ConfigureAwait(false);
                        // A close frame ends the loop at once; the finally then treats it as
                        // unexpected unless cancellation was already requested.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            LogController.PrintDebug($"[KUCOIN-WS] WebSocket closed for {websocket.Symbol}: {result.CloseStatus} {result.CloseStatusDescription}");
                            return;
                        }

                        ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    // Zero-length messages are skipped without parsing.
                    if (ms.Length == 0)
                        continue;

                    var raw = Encoding.UTF8.GetString(ms.ToArray());
                    // Messages are handled one at a time on this loop, so handlers run here and a
                    // slow handler delays later messages on the same socket.
                    ProcessMessage(websocket, raw);
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown/unsubscribe.
            }
            catch (ObjectDisposedException)
            {
                // Shutdown/unsubscribe.
            }
            catch (Exception ex)
            {
                // Other failures are logged only while the socket is still meant to be open;
                // during a deliberate close they are expected.
                if (!websocket.Cancellation.IsCancellationRequested)
                    LogController.PrintDebug($"[KUCOIN-WS] Receive loop failed for {websocket.Symbol}: {ex}");
            }
            finally
            {
                // Any exit from the loop without prior cancellation counts as unexpected and
                // closes the socket with fromError, which raises WebSocketClosedUnexpectedly.
                // After a deliberate close the Id has already been removed, so a late call here
                // does nothing.
                if (!websocket.Cancellation.IsCancellationRequested)
                    CloseWebSocketInstance(websocket.Id, true);
            }
        }

        /// <summary>
        /// Dispatches one message by its "type" field and ignores unknown types. Any exception,
        /// including one from invalid JSON, is logged without stopping the receive loop.
        /// </summary>
        private void ProcessMessage(KucoinWebSocket websocket, string rawMessage)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rawMessage)) return;

                JObject message = JObject.Parse(rawMessage);
                var type = message["type"]?.ToString();

                switch (type)
                {
                    case "welcome":
                        LogController.PrintDebug($"[KUCOIN-WS] Welcome message received for {websocket.Symbol}");
                        // TrySetResult lets duplicate welcomes pass without effect.
                        websocket.WelcomeReceived.TrySetResult(true);
                        break;

                    case "ack":
                        var ackId = message["id"]?.ToString();
                        // Before SubscriptionRequestId is set, any ack completes the wait; after
                        // that, only an ack with the same id does, and acks carrying another id
                        // are skipped.
                        if (!string.IsNullOrWhiteSpace(websocket.SubscriptionRequestId) &&
                            !string.Equals(ackId, websocket.SubscriptionRequestId, StringComparison.Ordinal)) break;

                        LogController.PrintDebug($"[KUCOIN-WS] Subscription acknowledged for {websocket.Symbol}");
                        websocket.SubscriptionAcknowledged.TrySetResult(true);
                        break;

                    case "pong":
                        // Only the time is stored; SendPingAsync compares it with LastPingUtc to
                        // detect a missing pong.
                        websocket.LastPongUtc = DateTime.UtcNow;
                        break;

                    case "error":
                        // The message text prefers the "data" field over "msg". Failing both
                        // completion sources makes whichever connect wait is pending throw this
                        // error, while TrySetException leaves already completed ones alone.
                        var error = new InvalidOperationException($"KuCoin WebSocket error {message["code"]}: {message["data"] ?? message["msg"]}");
                        websocket.WelcomeReceived.TrySetException(error);
                        websocket.SubscriptionAcknowledged.TrySetException(error);
                        LogController.PrintDebug($"[KUCOIN-WS] {error.Message}");
                        // Closed as an error, so the close is reported through the event.
                        CloseWebSocketInstance(websocket.Id, true);
                        break;

                    case "message":
                        var topic = message["topic"]?.ToString();
                        var data = message["data"];
                        // Data channels drop pushes whose topic does not start with the socket's
                        // own topic, and pass the raw data token to the channel's handler.
                        if (websocket.DataHandler != null)
                        {
                            if (!IsExpectedTopic(topic, websocket.Topic)) break;
                            if (data != null) websocket.DataHandler(websocket.Symbol, data);
                            break;
                        }
                        // Trade sockets have no DataHandler. They accept only the match topic
                        // prefix (spot) or the execution topic prefix (futures) and pass the data
                        // to their own MessageHandler.
                        if (!IsTradeTopic(topic, websocket.MarketType)) break;

                        if (data != null)
                            ProcessTradeData(websocket.Symbol, data, websocket.MessageHandler);
                        break;
                }
            }
            catch (Exception ex)
            {
                LogController.PrintDebug($"[KUCOIN-WS] Error processing message for {websocket.Symbol}: {ex}");
            }
        }

        /// <summary>
        /// A prefix test that ignores case and is false if either side is blank, so a topic that
        /// only starts with the expected one also passes.
        /// </summary>
        private static bool IsExpectedTopic(string actualTopic, string expectedTopic)
        {
            return !string.IsNullOrWhiteSpace(actualTopic) &&
                !string.IsNullOrWhiteSpace(expectedTopic) &&
                actualTopic.StartsWith(expectedTopic, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTradeTopic(string topic, KucoinMarketType marketType)
        {
            if (string.IsNullOrWhiteSpace(topic)) return false;
            var expected = marketType == KucoinMarketType.Futures
                ? "/contractMarket/execution:"
                : "/market/match:";
            return topic.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the first present field of each alias list, so "price" wins over "last", and
        /// missing or unparseable numbers become 0. Provider time falls back to the receive time
        /// when ResolveProviderTimestamp gives default, and a sequence of 0 or less is stored as
        /// null. A symbol in the payload wins over the subscribed one.
        /// </summary>
        internal static KucoinTickerQuote ParseTickerQuote(string symbol, JToken data)
        {
            if (data == null)
                return null;

            var receivedAtUtc = DateTime.UtcNow;
            var providerTimestampUtc = KucoinMarketDepthRecoveryPolicy.ResolveProviderTimestamp(
                    ToLong(data["ts"] ?? data["timestamp"] ?? data["time"]));
            var providerSequence = ToLong(data["sequence"] ?? data["sequenceEnd"]);
            return new KucoinTickerQuote
            {
                Symbol = data["symbol"]?.ToString() ?? symbol,
                LastPrice = ToDouble(data["price"] ?? data["last"] ?? data["lastTradedPrice"]),
                BestBidPrice = ToDouble(data["bestBidPrice"] ?? data["bestBid"]),
                BestBidSize = ToDouble(data["bestBidSize"] ?? data["bestBidQty"]),
                BestAskPrice = ToDouble(data["bestAskPrice"] ?? data["bestAsk"]),
                BestAskSize = ToDouble(data["bestAskSize"] ?? data["bestAskQty"]),
                Timestamp = providerTimestampUtc == default ? receivedAtUtc : providerTimestampUtc,
                ReceivedAtUtc = receivedAtUtc,
                ProviderSequence = providerSequence > 0 ? providerSequence : null
            };
        }

        /// <summary>
        /// Returns null unless at least one of markPrice and indexPrice is positive; markPrice 0
        /// with indexPrice 105.2 still gives a quote, with MarkPrice 0.
        /// </summary>
        internal static KucoinReferencePriceQuote ParseReferencePriceQuote(string symbol, JToken data)
        {
            if (data == null)
                return null;

            var markPrice = ToDouble(data["markPrice"]);
            var indexPrice = ToDouble(data["indexPrice"]);
            if (markPrice <= 0 && indexPrice <= 0)
                return null;

            var receivedAtUtc = DateTime.UtcNow;
            // Here the alias order puts "timestamp" first, unlike the ticker and depth parsers.
            var timestampUtc = KucoinMarketDepthRecoveryPolicy.ResolveProviderTimestamp(
                    ToLong(data["timestamp"] ?? data["ts"] ?? data["time"]));
            return new KucoinReferencePriceQuote
            {
                Symbol = data["symbol"]?.ToString() ?? symbol,
                MarkPrice = markPrice,
                IndexPrice = indexPrice,
                TimestampUtc = timestampUtc == default ? receivedAtUtc : timestampUtc,
                ReceivedAtUtc = receivedAtUtc
            };
        }

        /// <summary>
        /// The snapshot keeps the subscribed symbol and ignores any symbol in the payload.
        /// sequenceEnd is preferred over sequence, the reverse of the ticker order. ReceivedAt
        /// holds the provider time when known, and ReceivedAtUtc always holds the local receive
        /// time.
        /// </summary>
        internal static MarketDepthSnapshot ParseDepthSnapshot(string symbol, JToken data, int depth)
        {
            if (data == null)
                return null;

            var receivedAtUtc = DateTime.UtcNow;
            var providerTimestampUtc = KucoinMarketDepthRecoveryPolicy.ResolveProviderTimestamp(
                    ToLong(data["ts"] ?? data["timestamp"] ?? data["time"]));
            var providerSequence = ToLong(data["sequenceEnd"] ?? data["sequence"]);
            return new MarketDepthSnapshot
            {
                Symbol = symbol,
                Provider = "KuCoin WS",
                ReceivedAt = providerTimestampUtc == default ? receivedAtUtc : providerTimestampUtc,
                ReceivedAtUtc = receivedAtUtc,
                ProviderTimestampUtc = providerTimestampUtc,
                ProviderSequence = providerSequence > 0 ? providerSequence : null,
                ProviderSequenceScope = "KuCoinDepth",
                Bids = ParseDepthLevels(data["bids"], depth),
                Asks = ParseDepthLevels(data["asks"], depth)
            };
        }

        /// <summary>
        /// Non-array input gives an empty list, and rows that are not arrays are skipped. Each row
        /// is read as [price, size, orders]; missing columns become 0, and the order count is
        /// truncated to int. Rows with a non-positive price or size are dropped before the cap, so
        /// they use up no slots. The cap is at least 1: depth 0 keeps one level, and depth 5 with 7
        /// valid rows keeps the first 5 in received order.
        /// </summary>
        private static IReadOnlyList<MarketDepthLevel> ParseDepthLevels(JToken levels, int depth)
        {
            if (levels is not JArray rows)
                return Array.Empty<MarketDepthLevel>();

            return rows
                .OfType<JArray>()
                .Select(row =>
                {
                    var price = row.Count > 0 ? ToDouble(row[0]) : 0;
                    var size = row.Count > 1 ? ToDouble(row[1]) : 0;
                    var orders = row.Count > 2 ? (int)ToDouble(row[2]) : 0;
                    return new MarketDepthLevel(price, size, orders);
                })
                .Where(x => x.Price > 0 && x.Size > 0)
                .Take(Math.Max(1, depth))
                .ToList();
        }

        /// <summary>
        /// Accepts two payload shapes. A "candles" array of at least six items is read as open time
        /// in seconds, open, close, high, low and volume, in that order. Otherwise a "d" object
        /// with keys O, o, c, h, l, v, C and s is used, and without it the result is null. The
        /// candle is always marked open (IsClosed false) with aggregated volume.
        /// </summary>
        internal static ICandle ParseKlineCandle(
                string symbol,
                JToken data,
                TimeSpan interval,
                KucoinMarketType marketType,
                bool calendarMonth)
        {
            if (data == null) return null;

            DateTime providerOpenUtc;
            double open, close, high, low, volume;
            var isClosed = false;
            var providerCloseUtc = default(DateTime);

            var candles = data["candles"] as JArray;
            if (candles != null && candles.Count >= 6)
            {
                providerOpenUtc = DateTimeOffset.FromUnixTimeSeconds(ToLong(candles[0])).UtcDateTime;
                open = ToDouble(candles[1]);
                close = ToDouble(candles[2]);
                high = ToDouble(candles[3]);
                low = ToDouble(candles[4]);
                volume = ToDouble(candles[5]);
            }
            else
            {
                var candle = data["d"] as JObject;
                if (candle == null) return null;
                providerOpenUtc = DateTimeOffset.FromUnixTimeSeconds(ToLong(candle["O"])).UtcDateTime;
                open = ToDouble(candle["o"]);
                close = ToDouble(candle["c"]);
                high = ToDouble(candle["h"]);
                low = ToDouble(candle["l"]);
                volume = ToDouble(candle["v"]);
                var closeSeconds = ToLong(candle["C"]);
                if (closeSeconds > 0)
                    providerCloseUtc = DateTimeOffset.FromUnixTimeSeconds(closeSeconds).UtcDateTime;
                symbol = candle["s"]?.ToString() ?? symbol;
            }

            // Rejects candles with a zero open time or any non-positive price; zero volume is
            // allowed.
            if (providerOpenUtc == default || open <= 0 || close <= 0 || high <= 0 || low <= 0)
                return null;

            var openTime = ToChartTime(providerOpenUtc);
            // A missing close time, or one not after the open, is derived. With a 15-minute
            // interval an open at 10:00 gives 10:15; with calendarMonth an open on the 1st gives
            // the 1st of the next month, whatever the month's length. Only the "d" shape can
            // supply its own close time.
            if (providerCloseUtc <= providerOpenUtc)
            {
                providerCloseUtc = calendarMonth
                    ? providerOpenUtc.AddMonths(1)
                    : providerOpenUtc.Add(interval);
            }
            var closeTime = ToChartTime(providerCloseUtc);
            // Futures candles are flagged ProviderDerivedPerpetual; all other markets get no
            // flags.
            var isPerpetual = marketType == KucoinMarketType.Futures;
            return new KucoinLiveCandle
            {
                t = openTime,
                ct = closeTime,
                O = open,
                H = high,
                L = low,
                C = close,
                V = volume,
                IsClosed = isClosed,
                IsAggVolume = true,
                Origin = CandleOrigin.TradeProcessing,
                QualityFlags = isPerpetual
                    ? CandleQualityFlags.ProviderDerivedPerpetual
                    : CandleQualityFlags.None,
                ProviderOpenTimeUtc = providerOpenUtc,
                ProviderCloseTimeUtc = providerCloseUtc
            };
        }

        /// <summary>
        /// Turns one trade into a single-point candle: open, high, low and close all equal the
        /// price, and both times equal the trade time. A "sell" side counts its size as BidVolume,
        /// a "buy" side as AskVolume, and any other side as neither. Trades without a positive
        /// price are dropped, and on errors the failure is logged and the handler is not called.
        /// </summary>
        private void ProcessTradeData(string symbol, JToken data, Action<string, IEnumerable<ICandle>> callback)
        {
            try
            {
                var price = ToDouble(data["price"]);
                var size = ToDouble(data["size"]);
                var timestamp = ToLong(data["time"]);
                // "time" is preferred; "ts" is used only when "time" is missing or not positive.
                if (timestamp <= 0)
                    timestamp = ToLong(data["ts"]);
                var side = data["side"]?.ToString();

                if (price <= 0) return;

                var tradeTime = ResolveTradeTimestamp(timestamp);
                var t = ToChartTime(tradeTime);
                var candle = new Candle { t = t, ct = t, O = price, H = price, L = price, C = price, V = size, IsClosed = false, IsAggVolume = false,
                    BidVolume = string.Equals(side, "sell", StringComparison.OrdinalIgnoreCase) ? size : 0.0,
                    AskVolume = string.Equals(side, "buy", StringComparison.OrdinalIgnoreCase) ? size : 0.0,
                    TradeCount = 1 };
                callback(symbol, new[] { candle });
            }
            catch (Exception ex)
            {
                LogController.PrintDebug($"[KUCOIN-WS] Error processing trade data: {ex}");
            }
        }

        /// <summary>
        /// Picks the unit by magnitude, and a value that is not positive falls back to the current
        /// time. For example, 1,700,000,000,123,456,789 is at least 10^17, so it is read as
        /// nanoseconds and divided by 1,000,000 into 1,700,000,000,123 ms.
        /// </summary>
        private static DateTime ResolveTradeTimestamp(long timestamp)
        {
            if (timestamp <= 0)
                return DateTime.UtcNow;

            // KuCoin spot trades use nanoseconds. Some websocket payloads/mocks use millisecond epochs.
            if (timestamp >= 100000000000000000L)
                return DateTimeOffset.FromUnixTimeMilliseconds(timestamp / 1000000L).UtcDateTime;

            // Values from 10^14 up to 10^17 are treated as microseconds and divided by 1,000.
            if (timestamp >= 100000000000000L)
                return DateTimeOffset.FromUnixTimeMilliseconds(timestamp / 1000L).UtcDateTime;

            // Values from 10^11 up to 10^14 are milliseconds; smaller positive values are seconds.
            if (timestamp >= 100000000000L)
                return DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime;

            return DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime;
        }

        private static DateTime ToChartTime(DateTime utcTimestamp)
        {
            // Chart times are UTC, as the history's and the store's. An unspecified Kind is
            // treated as UTC.
            return utcTimestamp.Kind == DateTimeKind.Utc
                ? utcTimestamp
                : DateTime.SpecifyKind(utcTimestamp, DateTimeKind.Utc);
        }

        /// <summary>
        /// Spusti ping timer
        /// </summary>
        private void StartPingTimer(KucoinWebSocket websocket, int intervalMs, int timeoutMs)
        {
            // With a server interval of 18000 ms, pings go every 17000 ms, one second early; an
            // interval of 5000 ms or less, including 0, falls back to 20000 ms. The pong timeout
            // uses the server value if positive, else the larger of 5000 ms and the interval.
            var pingIntervalMs = intervalMs > 5_000 ? intervalMs - 1000 : DefaultPingIntervalMs;
            websocket.PingTimeoutMs = timeoutMs > 0 ? timeoutMs : Math.Max(5_000, intervalMs);
            // The first tick fires after one full period. The callback discards the returned task,
            // and SendPingAsync catches its own failures.
            websocket.PingTimer = new Timer(
                    _ => _ = SendPingAsync(websocket),
                    null,
                    pingIntervalMs,
                    pingIntervalMs);
        }

        private async Task SendPingAsync(KucoinWebSocket websocket)
        {
            // Skips the ping when the socket is cancelled or reports itself not alive.
            if (websocket.Cancellation.IsCancellationRequested || !websocket.IsAlive) return;

            try
            {
                var pingTimeUtc = DateTime.UtcNow;
                // A pong counts as missing when the last ping is newer than the last pong; if that
                // ping is older than the timeout, the socket is closed as an error. With a 10000
                // ms timeout, a ping at T with no pong and the next tick at T+17 s gives 17 s > 10
                // s, so the socket closes.
                if (websocket.LastPingUtc > websocket.LastPongUtc &&
                    pingTimeUtc - websocket.LastPingUtc > TimeSpan.FromMilliseconds(websocket.PingTimeoutMs))
                {
                    LogController.PrintDebug($"[KUCOIN-WS] Pong timeout for {websocket.Symbol}.");
                    CloseWebSocketInstance(websocket.Id, true);
                    return;
                }

                var pingMessage = new
                {
                    id = Guid.NewGuid().ToString("N"),
                    type = "ping"
                };

                // Stamped before sending, so the check above sees this ping on the next tick even
                // if the send is slow.
                websocket.LastPingUtc = pingTimeUtc;
                await SendJsonAsync(websocket, pingMessage, websocket.Cancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutdown/unsubscribe.
            }
            catch (ObjectDisposedException)
            {
                // Shutdown/unsubscribe.
            }
            catch (Exception ex)
            {
                LogController.PrintDebug($"[KUCOIN-WS] Ping failed for {websocket.Symbol}: {ex}");
                CloseWebSocketInstance(websocket.Id, true);
            }
        }

        /// <summary>
        /// Turns a timeout into an InvalidOperationException with the TimeoutException inside,
        /// which IsTransientConnectionFailure treats as transient, so a missing welcome or ack
        /// leads to another try. Cancellation passes through unchanged, and a faulted signal
        /// rethrows its own exception.
        /// </summary>
        private static async Task WaitForControlMessageAsync(Task signal,
                int timeoutMs,
                CancellationToken cancellationToken,
                string controlMessage)
        {
            var timeout = TimeSpan.FromMilliseconds(timeoutMs > 0 ? timeoutMs : 10_000);
            try
            {
                await signal.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException ex)
            {
                throw new InvalidOperationException(
                        $"KuCoin WebSocket did not receive {controlMessage} within {timeout.TotalSeconds:0.#} seconds.",
                        ex);
            }
        }

        /// <summary>
        /// Posle JSON spravu
        /// </summary>
        private static async Task SendJsonAsync(KucoinWebSocket websocket,
                object payload,
                CancellationToken cancellationToken)
        {
                // Serialised with Newtonsoft, so the anonymous objects keep their property names
                // as written, such as id, type and topic.
                var json = JsonConvert.SerializeObject(payload);
                var bytes = Encoding.UTF8.GetBytes(json);

                // SendLock keeps sends on one socket in sequence: timer pings can coincide with
                // subscribe or unsubscribe sends, and a WebSocket allows only one outstanding
                // send.
                await websocket.SendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    // On a socket that is no longer open, the send is a silent no-op rather than
                    // an error.
                    if (websocket.Socket.State != WebSocketState.Open) return;

                    await websocket.Socket.SendAsync(
                            new ArraySegment<byte>(bytes),
                            WebSocketMessageType.Text,
                            true,
                            cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    websocket.SendLock.Release();
                }
        }

        /// <summary>
        /// Removes the callback first, then picks sockets to close by market, Trades channel and
        /// symbol ignoring case, and, while others remain, by delegate equality with the removed
        /// callback. When the key is unknown, othersRemain stays false and every matching trade
        /// socket is closed. Sockets are closed outside both locks.
        /// </summary>
        public void UnsubscribeFromTrades(
                string symbol,
                KucoinMarketType marketType,
                Action<string, IEnumerable<ICandle>> callback)
        {
            var key = GetTradeKey(symbol, marketType);
            var othersRemain = false;
            lock (_callbackLock)
            {
                // While other listeners for the same symbol and market remain, only the sockets
                // of the removed callback are closed. The last removal closes all matching trade
                // sockets.
                if (_tradeCallbacks.TryGetValue(key, out var callbacks))
                {
                    callbacks.Remove(callback);
                    othersRemain = callbacks.Count > 0;
                    if (!othersRemain) _tradeCallbacks.Remove(key);
                }
            }

            List<Guid> socketsToClose;
            lock (_socketLock)
            {
                socketsToClose = _activeWebSockets.Values
                    .Where(ws => ws.MarketType == marketType &&
                        ws.Channel == KucoinWebSocketChannel.Trades &&
                        string.Equals(ws.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
                        (!othersRemain || ws.MessageHandler == callback))
                    .Select(ws => ws.Id)
                    .ToList();
            }

            foreach (var id in socketsToClose)
                CloseWebSocketInstance(id);
        }

        /// <summary>
        /// Zatvori WebSocket instanciu
        /// </summary>
        public void CloseWebSocketInstance(Guid id, bool fromError = false)
        {
            // Removal comes first, so repeated or concurrent calls for one Id do nothing after the
            // first. Without fromError the close is deliberate: no event is raised, and an
            // unsubscribe is sent. The async close is not awaited, so the method returns before
            // the socket is shut.
            var websocket = RemoveActiveWebSocket(id);
            if (websocket == null) return;

            websocket.SignalClosed(fromError);
            UnregisterTradeCallback(websocket);
            if (fromError) RaiseUnexpectedClose(websocket);
            _ = CloseAndDisposeAsync(websocket, fromError);
        }

        /// <summary>
        /// Handler exceptions are caught and logged, so they cannot break the closing path.
        /// </summary>
        private void RaiseUnexpectedClose(KucoinWebSocket websocket)
        {
            try
            {
                WebSocketClosedUnexpectedly?.Invoke(new KucoinWebSocketClosedEventArgs
                {
                    Id = websocket.Id,
                    MarketType = websocket.MarketType,
                    Symbol = websocket.Symbol,
                    Topic = websocket.Topic,
                    Channel = websocket.Channel,
                    Depth = websocket.Depth,
                    IntervalType = websocket.IntervalType,
                    IsPrivateChannel = websocket.IsPrivateChannel
                });
            }
            catch (Exception ex)
            {
                LogController.PrintDebug($"[KUCOIN-WS] Unexpected close callback failed for {websocket.Symbol}: {ex.Message}");
            }
        }

        /// <summary>
        /// Stops the ping timer first so no ping races the shutdown. On error it only cancels and
        /// skips the unsubscribe and the close handshake, though the finally still disposes. A
        /// deliberate close of an open socket sends an unsubscribe that asks for no ack, then a
        /// normal close frame, both within one 5-second budget.
        /// </summary>
        private async Task CloseAndDisposeAsync(KucoinWebSocket websocket, bool fromError)
        {
            try
            {
                websocket.PingTimer?.Dispose();

                if (fromError)
                {
                    websocket.Cancellation.Cancel();
                    return;
                }

                if (websocket.Socket.State == WebSocketState.Open)
                {
                    using var closeCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    var unsubscribeMessage = new
                    {
                        id = Guid.NewGuid().ToString("N"),
                        type = "unsubscribe",
                        topic = websocket.Topic,
                        privateChannel = websocket.IsPrivateChannel,
                        response = false
                    };

                    try
                    {
                        // A failed unsubscribe still leads to the close frame; only cancellation,
                        // disposal and WebSocket errors are swallowed here.
                        await SendJsonAsync(websocket, unsubscribeMessage, closeCancellation.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or WebSocketException)
                    {
                        // Peer closed or shutdown/unsubscribe.
                    }

                    await websocket.Socket.CloseOutputAsync(
                            WebSocketCloseStatus.NormalClosure,
                            "Unsubscribed",
                            closeCancellation.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                // Already shutting down.
            }
            catch (Exception ex)
            {
                LogController.PrintDebug($"[KUCOIN-WS] Error closing WebSocket for {websocket.Symbol}: {ex}");
            }
            finally
            {
                // Cancellation is requested before disposal, so the receive loop sees it and exits
                // quietly instead of reporting an unexpected close.
                if (!websocket.Cancellation.IsCancellationRequested)
                    websocket.Cancellation.Cancel();
                websocket.Dispose();
            }
        }

        /// <summary>
        /// True only for a registered socket that also reports itself alive; an Id turns false as
        /// soon as its close removes it.
        /// </summary>
        public bool IsAlive(Guid id)
        {
            lock (_socketLock)
                return _activeWebSockets.TryGetValue(id, out var websocket) && websocket.IsAlive;
        }

        /// <summary>
        /// Keeps each handler at most once per key, so two sockets sharing a handler register it
        /// once, and the first unregister then removes it for both.
        /// </summary>
        private void RegisterTradeCallback(KucoinWebSocket websocket)
        {
            var key = GetTradeKey(websocket.Symbol, websocket.MarketType);
            lock (_callbackLock)
            {
                if (!_tradeCallbacks.TryGetValue(key, out var callbacks))
                {
                    callbacks = new List<Action<string, IEnumerable<ICandle>>>();
                    _tradeCallbacks[key] = callbacks;
                }

                if (!callbacks.Contains(websocket.MessageHandler))
                    callbacks.Add(websocket.MessageHandler);
            }
        }

        /// <summary>
        /// Missing keys are ignored, and a key is removed once its list is empty, so empty lists do
        /// not pile up.
        /// </summary>
        private void UnregisterTradeCallback(KucoinWebSocket websocket)
        {
            var key = GetTradeKey(websocket.Symbol, websocket.MarketType);
            lock (_callbackLock)
            {
                if (!_tradeCallbacks.TryGetValue(key, out var callbacks)) return;
                callbacks.Remove(websocket.MessageHandler);
                if (callbacks.Count == 0)
                    _tradeCallbacks.Remove(key);
            }
        }

        /// <summary>
        /// Returns the removed socket, or null when absent; callers use that null to act only once.
        /// </summary>
        private KucoinWebSocket RemoveActiveWebSocket(Guid id)
        {
            lock (_socketLock)
            {
                if (!_activeWebSockets.TryGetValue(id, out var websocket)) return null;
                _activeWebSockets.Remove(id);
                return websocket;
            }
        }

        private static string GetTradeKey(string symbol, KucoinMarketType marketType)
        {
            return $"{marketType}:{symbol}";
        }

        /// <summary>
        /// Pomocne konverzne metody
        /// </summary>
        private static double ToDouble(JToken token)
        {
            // Missing tokens and unparseable text both give 0, which callers treat as no value.
            // NumberStyles.Any with invariant culture accepts forms such as "65000.5", "-3" and
            // "1e-5".
            if (token == null) return 0;
            return double.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
                ? result
                : 0;
        }

        private static long ToLong(JToken token)
        {
            // Same zero fallback for integers; text that overflows long also yields 0.
            if (token == null) return 0;
            return long.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
                ? result
                : 0;
        }

        /// <summary>
        /// Static and internal, so it checks its own arguments again. It adds the key, signature,
        /// timestamp, signed passphrase and key-version headers, and a null key is sent as an empty
        /// string. The timestamp, method, path and body passed in must match the real request,
        /// since all of them go into the signature.
        /// </summary>
        internal static void AddAuthenticationHeaders(
            HttpRequestMessage request,
            string method,
            string requestPath,
            string timestamp,
            string bodyJson,
            string apiKey,
            string secretKey,
            string passphrase,
            int apiKeyVersion)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (apiKeyVersion is not (2 or 3))
                throw new ArgumentOutOfRangeException(nameof(apiKeyVersion), "KuCoin API key version must be 2 or 3.");

            request.Headers.Add("KC-API-KEY", apiKey ?? string.Empty);
            request.Headers.Add(
                "KC-API-SIGN",
                KucoinRequestSigner.CreateApiSignature(
                    timestamp,
                    method,
                    requestPath,
                    bodyJson,
                    secretKey));
            request.Headers.Add("KC-API-TIMESTAMP", timestamp);
            request.Headers.Add(
                "KC-API-PASSPHRASE",
                KucoinRequestSigner.CreatePassphraseSignature(passphrase, secretKey));
            request.Headers.Add(
                "KC-API-KEY-VERSION",
                apiKeyVersion.ToString(CultureInfo.InvariantCulture));
        }

        private async Task DelayBeforeRetryAsync(int attempt)
        {
            // Linear back-off: 350 ms times the try number. Disposal cancels the wait, which
            // throws out of the retry loop.
            await Task.Delay(TimeSpan.FromMilliseconds(350 * attempt), _lifetimeCancellation.Token).ConfigureAwait(false);
        }

        private bool IsTransientConnectionFailure(Exception exception)
        {
            // Once the client is disposed or its lifetime is cancelled, no failure counts as
            // transient and the retry loops stop.
            if (_disposed || _lifetimeCancellation.IsCancellationRequested) return false;
            // WebSocket, IO, timeout and cancellation exceptions are retried. HTTP errors are
            // retried only when they have no status code, or a status of 408, 425, 429 or 5xx. An
            // InvalidOperationException is retried only when it wraps a TimeoutException, as
            // WaitForControlMessageAsync produces. KuCoin error codes and missing server data end
            // the retries.
            if (exception is WebSocketException or IOException or TimeoutException) return true;
            if (exception is TaskCanceledException) return true;
            if (exception is HttpRequestException httpEx)
            {
                if (!httpEx.StatusCode.HasValue) return true;
                var code = (int)httpEx.StatusCode.Value;
                return code is 408 or 425 or 429 || code >= 500;
            }
            return exception is InvalidOperationException && exception.InnerException is TimeoutException;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(KucoinWebSocketClient));
        }

        public void Dispose()
        {
            // A second call returns at once, and cancelling the lifetime first stops pending token
            // requests and retry delays.
            if (_disposed) return;
            _disposed = true;
            _lifetimeCancellation.Cancel();

            List<KucoinWebSocket> sockets;
            lock (_socketLock)
            {
                // The map is copied and cleared under the lock, so a receive loop that ends
                // afterwards finds no Id to close.
                sockets = _activeWebSockets.Values.ToList();
                _activeWebSockets.Clear();
            }

            // Each socket is disposed directly, without unsubscribe or close frames and without
            // raising WebSocketClosedUnexpectedly.
            foreach (var websocket in sockets)
            {
                UnregisterTradeCallback(websocket);
                websocket.Dispose();
            }

            lock (_callbackLock) _tradeCallbacks.Clear();
            // The HttpClient and the cancellation source are disposed last, after the loop above
            // has disposed every registered socket.
            _httpClient.Dispose();
            _lifetimeCancellation.Dispose();
        }
    }
}
