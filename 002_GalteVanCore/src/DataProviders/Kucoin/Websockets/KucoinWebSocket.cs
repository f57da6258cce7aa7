/*
 * Holds the state of one KuCoin WebSocket subscription: market type, channel, symbol or topic,
 * handlers, socket, cancellation source, send lock, ping timing, and two completion sources for
 * the welcome message and the subscription acknowledgement. The ping timer, receive task, request
 * id and ping fields are settable for whatever drives the connection. The subscription topic is
 * derived from the channel and market type. SignalClosed completes any pending readiness waits,
 * and Dispose does that once and then cancels and releases the resources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Kucoin.Websockets
{
    public sealed class KucoinWebSocket : IDisposable
    {
        /// <summary>
        /// Zero until Dispose first runs, after which it is 1.
        /// </summary>
        private int _disposeState;

        /// <summary>
        /// Trades subscription with a candle handler and no raw JSON handler.
        /// </summary>
        public KucoinWebSocket(
            KucoinMarketType marketType,
            string symbol,
            Action<string, IEnumerable<ICandle>> messageHandler)
            : this(marketType, symbol, KucoinWebSocketChannel.Trades, 0, messageHandler, null)
        {
        }

        /// <summary>
        /// Depth matters only to the Depth channel and the interval only to Klines; other channels
        /// ignore them.
        /// </summary>
        public KucoinWebSocket(
            KucoinMarketType marketType,
            string symbol,
            KucoinWebSocketChannel channel,
            int depth,
            Action<string, JToken> dataHandler,
            string intervalType = null)
            : this(marketType, symbol, channel, depth, null, dataHandler, intervalType)
        {
        }

        /// <summary>
        /// For private subscriptions the topic string is stored as Symbol and returned unchanged by
        /// Topic; IsPrivateChannel is set only by this constructor.
        /// </summary>
        public KucoinWebSocket(
            KucoinMarketType marketType,
            string topic,
            bool privateChannel,
            Action<string, JToken> dataHandler)
            : this(marketType, topic, KucoinWebSocketChannel.Private, 0, null, dataHandler)
        {
            IsPrivateChannel = privateChannel;
        }

        private KucoinWebSocket(
            KucoinMarketType marketType,
            string symbol,
            KucoinWebSocketChannel channel,
            int depth,
            Action<string, IEnumerable<ICandle>> messageHandler,
            Action<string, JToken> dataHandler,
            string intervalType = null)
        {
            MarketType = marketType;
            Symbol = symbol;
            Channel = channel;
            Depth = depth;
            IntervalType = intervalType;
            MessageHandler = messageHandler;
            DataHandler = dataHandler;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public KucoinMarketType MarketType { get; }
        public string Symbol { get; }
        public KucoinWebSocketChannel Channel { get; }
        public int Depth { get; }
        public string IntervalType { get; }
        public bool IsPrivateChannel { get; }
        public string Topic => ResolveTopic();
        public Action<string, IEnumerable<ICandle>> MessageHandler { get; }
        public Action<string, JToken> DataHandler { get; }
        public ClientWebSocket Socket { get; } = new();
        public CancellationTokenSource Cancellation { get; } = new();
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public Timer PingTimer { get; set; }
        public Task ReceiveTask { get; set; }
        /// <summary>
        /// Continuations run asynchronously, so whoever completes these tasks does not run awaiting
        /// code inline.
        /// </summary>
        public TaskCompletionSource<bool> WelcomeReceived { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<bool> SubscriptionAcknowledged { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string SubscriptionRequestId { get; set; }
        public int PingTimeoutMs { get; set; }
        public DateTime LastPingUtc { get; set; }
        /// <summary>
        /// Starts at construction time rather than at the default DateTime.
        /// </summary>
        public DateTime LastPongUtc { get; set; } = DateTime.UtcNow;
        public bool IsAlive => Socket.State == WebSocketState.Open;

        /// <summary>
        /// An unexpected close faults any readiness waiters with an IOException, and an expected
        /// close cancels them; the TrySet calls do nothing if a task has already completed.
        /// </summary>
        internal void SignalClosed(bool unexpected)
        {
            if (unexpected)
            {
                var exception = new IOException(
                    "KuCoin WebSocket closed before the subscription became ready.");
                WelcomeReceived.TrySetException(exception);
                SubscriptionAcknowledged.TrySetException(exception);
                return;
            }

            WelcomeReceived.TrySetCanceled();
            SubscriptionAcknowledged.TrySetCanceled();
        }

        private string ResolveTopic()
        {
            // For example, spot Klines for BTC-USDT with no interval gives
            // /market/candles:BTC-USDT_1min. Instrument uses the contract topic whatever the
            // market type, and Trades or any unmatched channel falls to the match or execution
            // topic.
            return Channel switch
            {
                KucoinWebSocketChannel.Private => Symbol,
                KucoinWebSocketChannel.Klines => MarketType == KucoinMarketType.Futures
                    ? $"/contractMarket/limitCandle:{Symbol}_{ResolveKlineType()}"
                    : $"/market/candles:{Symbol}_{ResolveKlineType()}",
                KucoinWebSocketChannel.Ticker => MarketType == KucoinMarketType.Futures
                    ? $"/contractMarket/tickerV2:{Symbol}"
                    : $"/market/ticker:{Symbol}",
                KucoinWebSocketChannel.Instrument => $"/contract/instrument:{Symbol}",
                KucoinWebSocketChannel.Depth => MarketType == KucoinMarketType.Futures
                    ? $"/contractMarket/level2Depth{ResolveDepth()}:{Symbol}"
                    : $"/spotMarket/level2Depth{ResolveDepth()}:{Symbol}",
                _ => MarketType == KucoinMarketType.Futures
                    ? $"/contractMarket/execution:{Symbol}"
                    : $"/market/match:{Symbol}"
            };
        }

        private int ResolveDepth()
        {
            // A depth of 5 or less, including zero, gives level 5; 6 or more gives level 50.
            return Depth > 5 ? 50 : 5;
        }

        private string ResolveKlineType()
        {
            return string.IsNullOrWhiteSpace(IntervalType) ? "1min" : IntervalType;
        }

        public void Dispose()
        {
            // The exchange makes the teardown run only once, even with concurrent calls.
            if (Interlocked.Exchange(ref _disposeState, 1) != 0)
                return;

            // Waiters are cancelled before the resources they might touch are disposed.
            SignalClosed(false);
            PingTimer?.Dispose();
            // Cancelling before disposing lets work that observes the token stop first.
            Cancellation.Cancel();
            Cancellation.Dispose();
            SendLock.Dispose();
            Socket.Dispose();
        }
    }
}
