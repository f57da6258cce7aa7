/*
 * Keeps KuCoin streaming connections alive, turns private stream messages into order and account
 * updates, and publishes account summaries. MaintainPrivateWebSocket opens one authenticated
 * socket per market/topic key and retries with backoff; HandleKucoinWebSocketClosedUnexpectedly
 * clears the registry entry of a dropped socket and restarts the matching private, kline or
 * market-depth recovery path. Private messages update tracked orders and futures margin modes,
 * then queue a coalesced account refresh. RefreshAccountState runs behind a gate and raises
 * AccountChanged for each summary. The shared concurrent dictionaries and flags stop duplicate
 * workers and refreshes for the same key, market or burst.
 */
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.Kucoin.Websockets;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Enums;
using GalteVan.Core.Helpers;
using GalteVan.Core.Market;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVan.Core.DataProviders.Kucoin
{
    public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider
    {
        /// <summary>
        /// Worker for one private subscription key; it loops only while private sockets are enabled
        /// and credentials exist, and it ends after the first successful registration, after an
        /// authentication failure, or on cancellation.
        /// </summary>
        private async Task MaintainPrivateWebSocket(
            string key,
            KucoinMarketType marketType,
            string topic,
            string apiKey,
            string secretKey,
            string passphrase)
        {
            int failures = 0;
            try
            {
                while (_privateWebSocketsStarted && HasApiCredentials())
                {
                    // Another path has already registered a socket for this key, so this worker
                    // has nothing left to do.
                    if (_privateWebSockets.ContainsKey(key)) return;
                    try
                    {
                        Guid id = await _webSocketClient.ConnectToPrivateWebSocket(
                            marketType,
                            topic,
                            apiKey,
                            secretKey,
                            passphrase,
                            HandlePrivateWebSocketMessage).ConfigureAwait(false);
                        // Shutdown or credential removal may have happened while the connect was
                        // awaited, so the new socket is closed rather than left open and
                        // unregistered.
                        if (!_privateWebSocketsStarted || !HasApiCredentials())
                        {
                            _webSocketClient.CloseWebSocketInstance(id, false);
                            return;
                        }
                        // TryAdd fails when a competing socket registered the same key first;
                        // closing this one keeps at most one registered socket per key.
                        if (!_privateWebSockets.TryAdd(key, id))
                        {
                            _webSocketClient.CloseWebSocketInstance(id, false);
                            return;
                        }
                        LogController.PrintDebug($"[KUCOIN-PRIVATE-WS] Subscription active for {marketType} {topic}.");
                        // The socket has just come up, so a delayed refresh and order
                        // reconciliation is queued to pick up state that was not streamed while it
                        // was down.
                        QueuePrivateStateReconciliation(marketType);
                        return;
                    }
                    catch (Exception exception) when (IsNonRetryablePrivateSubscriptionFailure(exception))
                    {
                        // Credential and permission errors are not retried; the reason is stored
                        // in Message and logged, and the worker exits.
                        Message =
                            $"KuCoin private stream authentication failed for {marketType}. " +
                            "Verify the API key, passphrase, version, IP restriction, and permissions.";
                        LogController.Print($"[KUCOIN-PRIVATE-WS] {Message}", true);
                        return;
                    }
                    catch (Exception exception)
                    {
                        failures++;
                        // Failures 1, 2, 3 and 4 or more give about 2, 4, 8 and 16 seconds, each
                        // plus up to 0.75 seconds of jitter.
                        TimeSpan delay = GetPrivateSubscriptionRetryDelay(failures);
                        LogController.PrintDebug($"[KUCOIN-PRIVATE-WS] Subscription unavailable for {marketType} {topic}; retrying in {delay.TotalSeconds:0.#}s: {exception.Message}");
                        // With no account polling source the wait cannot be cancelled; when
                        // cancelled, the delay throws and the outer handler ends the worker.
                        CancellationToken cancellationToken =
                            _accountPollingCts?.Token ?? CancellationToken.None;
                        await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Provider shutdown.
            }
            finally
            {
                // Runs on every exit path, so the worker slot for this key in
                // _privateSubscriptionWorkers is always released.
                _privateSubscriptionWorkers.TryRemove(key, out _);
            }
        }
        /// <summary>
        /// Routes an unexpected socket close to the recovery path for its channel; private channels
        /// are checked first, and channels not listed below are ignored.
        /// </summary>
        private void HandleKucoinWebSocketClosedUnexpectedly(KucoinWebSocketClosedEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            LogController.PrintDebug($"[KUCOIN-WS] Unexpected close for {args.Channel} {args.Symbol}; scheduling resubscribe.");

            if (args.IsPrivateChannel || args.Channel == KucoinWebSocketChannel.Private)
            {
                // The registry maps keys to socket ids, so the key is found by a linear reverse
                // search on the closed socket's id; no match gives a null key.
                string privateKey = _privateWebSockets
                    .FirstOrDefault(entry => entry.Value == args.Id).Key;

                if (!string.IsNullOrWhiteSpace(privateKey))
                {
                    _privateWebSockets.TryRemove(privateKey, out _);
                }

                if (_privateWebSocketsStarted && HasApiCredentials())
                {
                    // The resubscribe topic is the close event's Symbol when set, otherwise its
                    // Topic.
                    string privateTopic =
                        string.IsNullOrWhiteSpace(args.Symbol)
                            ? args.Topic
                            : args.Symbol;

                    // Resubscribes with the current options; if options are null, empty credential
                    // strings are passed.
                    EnsurePrivateWebSocket(
                        args.MarketType,
                        privateTopic,
                        _options?.APIKey ?? string.Empty,
                        _options?.APISecret ?? string.Empty,
                        _options?.APIPassphrase ?? string.Empty);
                }

                return;
            }

            switch (args.Channel)
            {
                case KucoinWebSocketChannel.Klines:
                    ReconnectLiveKlineWebSocket(args);
                    break;

                case KucoinWebSocketChannel.Ticker:
                case KucoinWebSocketChannel.Instrument:
                case KucoinWebSocketChannel.Depth:
                    HandleMarketDepthWebSocketClosed(args);
                    break;
            }
        }
        /// <summary>
        /// Builds the registry key from market type and trimmed topic, for example Futures and " x
        /// " become "Futures:x"; a null topic gives "Futures:".
        /// </summary>
        private static string GetPrivateSubscriptionKey(
            KucoinMarketType marketType, string topic)
        {
            return $"{marketType}:{topic?.Trim()}";
        }

        private static TimeSpan GetPrivateSubscriptionRetryDelay(int failures)
        {
            // The exponent is clamped to 1..4, so the base is 2, 4, 8 or 16 seconds and the
            // 30-second cap is never reached; failures of 0 or less also give 2 seconds.
            double seconds = Math.Min(30d, Math.Pow(2, Math.Min(4, Math.Max(1, failures))));
            // Next has an exclusive upper bound, so the jitter is 100 to 749 milliseconds.
            int jitterMs = Random.Shared.Next(100, 750);
            return TimeSpan.FromSeconds(seconds) + TimeSpan.FromMilliseconds(jitterMs);
        }

        /// <summary>
        /// Walks the exception and every inner exception; it returns true on an HTTP 401 or 403, or
        /// on a message that contains any listed code or phrase, ignoring case.
        /// </summary>
        private static bool IsNonRetryablePrivateSubscriptionFailure(Exception exception)
        {
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (current is HttpRequestException { StatusCode:
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
                    return true;
                string message = current.Message ?? string.Empty;
                if (message.Contains("400001", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("400003", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("400004", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("400005", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("400006", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("invalid api", StringComparison.OrdinalIgnoreCase)
                    || message.Contains("invalid passphrase", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reconnects a live kline stream after its socket closes; the work is synchronous, and the
        /// returned task is always already completed.
        /// </summary>
        private Task ReconnectLiveKlineWebSocket(
            KucoinWebSocketClosedEventArgs args)
        {
            string key = _liveWebSockets
                .FirstOrDefault(x => x.Value == args.Id).Key;

            // An unknown socket id has no subscription to restore.
            if (string.IsNullOrWhiteSpace(key))
            {
                return Task.CompletedTask;
            }

            // Removes the entry only if it still points at the closed socket, so a replacement
            // registered in the meantime is kept.
            if (_liveWebSockets.TryGetValue(key, out Guid currentSocketId) &&
                currentSocketId == args.Id)
            {
                _liveWebSockets.TryRemove(key, out _);
            }

            // Resubscribes only when the subscription state still exists and is active, so a
            // stream the caller has already stopped is not revived.
            if (_liveSubscriptionStates.TryGetValue(key, out KucoinLiveSubscriptionState state) &&
                IsLiveSubscriptionActive(state))
            {
                LogController.PrintDebug("[KUCOIN] Kline WebSocket closed for " + state.Symbol + "; durable subscription worker activated.");
                EnsureLiveKlineSubscription(state);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Clears the registry entry and cached data of a closed depth, ticker or instrument
        /// socket, then starts recovery for its symbol.
        /// </summary>
        private void HandleMarketDepthWebSocketClosed(
            KucoinWebSocketClosedEventArgs args)
        {
            string key = GetMarketDepthKey(args.MarketType, args.Symbol);
            // A close event without a symbol cannot be tied to a book, so nothing is cleared or
            // recovered.
            if (string.IsNullOrWhiteSpace(args.Symbol)) return;
            // Each channel is cleared only when the registered id equals the closed id; this
            // guards against removing a newer socket for the same key.
            if (args.Channel == KucoinWebSocketChannel.Depth
                && _marketDepthWebSockets.TryGetValue(
                    key, out Guid depthId)
                && depthId == args.Id)
            {
                _marketDepthWebSockets.TryRemove(key, out _);
                // The stored depth for the dropped socket is removed together with its id, and
                // likewise the cached quotes below.
                _marketDepthSocketDepths.TryRemove(key, out _);
            }
            if (args.Channel == KucoinWebSocketChannel.Ticker
                && _tickerWebSockets.TryGetValue(
                    key, out Guid tickerId)
                && tickerId == args.Id)
            {
                _tickerWebSockets.TryRemove(key, out _);
                _tickerQuotes.TryRemove(key, out _);
            }
            if (args.Channel == KucoinWebSocketChannel.Instrument
                && _instrumentWebSockets.TryGetValue(
                    key, out Guid instrumentId)
                && instrumentId == args.Id)
            {
                _instrumentWebSockets.TryRemove(key, out _);
                _referencePriceQuotes.TryRemove(key, out _);
            }
            EnsureMarketDepthRecoveryWorker(args.MarketType, args.Symbol);
        }

        private void EnsureMarketDepthRecoveryWorker(
            KucoinMarketType marketType,
            string symbol)
        {
            // Recovery is skipped after market-depth shutdown and for an empty symbol.
            if (_marketDepthSubscriptionsCts.IsCancellationRequested
                || string.IsNullOrWhiteSpace(symbol))
                return;

            string key = GetMarketDepthKey(marketType, symbol);
            // Starts a worker only while a lease exists for the key, and TryAdd keeps it to one
            // worker per key.
            if (!_marketDepthLeases.TryGet(
                    key, out KucoinMarketDepthLeaseSnapshot _)
                || !_marketDepthSubscriptionWorkers.TryAdd(key, 0))
                return;

            _ = Task.Run(() => RunMarketDepthRecoveryWorker(
                marketType, symbol, key));
        }

        /// <summary>
        /// Retries market-depth subscriptions until every required channel is alive, the lease is
        /// gone, or shutdown is requested.
        /// </summary>
        private async Task RunMarketDepthRecoveryWorker(
            KucoinMarketType marketType,
            string symbol,
            string key)
        {
            int failures = 0;
            CancellationToken cancellationToken =
                _marketDepthSubscriptionsCts.Token;
            try
            {
                // The lease is reread on each pass, so a released lease ends the loop and the
                // latest requested depth is used.
                while (!cancellationToken.IsCancellationRequested
                       && _marketDepthLeases.TryGet(
                           key,
                           out KucoinMarketDepthLeaseSnapshot lease))
                {
                    try
                    {
                        // When the sockets are alive but the book is stale or came only from the
                        // ticker, the streams are recycled, so the depth stream starts over with
                        // a fresh book.
                        bool socketAlive =
                            AreMarketDepthSocketsAlive(key, marketType);
                        // The book counts as fresh only when a snapshot within the freshness limit
                        // exists and did not come from ticker data alone.
                        bool hasFreshBook =
                            TryGetFreshMarketDepthSnapshot(
                                key,
                                DateTime.UtcNow,
                                out MarketDepthSnapshot snapshot,
                                out _)
                            && !IsTickerOnlySnapshot(snapshot);
                        // forceReconnect is true only when the sockets are alive but the book is
                        // stale; dead sockets are reopened without it.
                        await EnsureMarketDepthSubscriptionsAsync(
                            marketType,
                            symbol,
                            lease.RequestedDepth,
                            cancellationToken,
                            forceReconnect:
                                socketAlive && !hasFreshBook).ConfigureAwait(false);
                        // Success requires the depth and ticker sockets, and for futures the
                        // instrument socket as well; otherwise the throw below sends the pass
                        // through the retry path.
                        if (AreMarketDepthSocketsAlive(key, marketType))
                        {
                            LogController.PrintDebug(
                                $"[KUCOIN] Market depth streams recovered for {symbol} ({lease.RequestedDepth} requested levels).");
                            return;
                        }
                        throw new InvalidOperationException(
                            "One or more KuCoin market-depth channels are not active.");
                    }
                    catch (OperationCanceledException) when (
                        cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception exception)
                    {
                        failures++;
                        // The retry delay comes from the recovery policy, with 100 to 750
                        // milliseconds of jitter, since that Next bound is exclusive at 751.
                        TimeSpan delay =
                            KucoinMarketDepthRecoveryPolicy.GetReconnectDelay(
                                failures,
                                Random.Shared.Next(100, 751));
                        LogController.PrintDebug(
                            $"[KUCOIN] Market depth recovery unavailable for {symbol}; retrying in {delay.TotalSeconds:0.#}s: {exception.Message}");
                        await Task.Delay(delay, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Provider or symbol shutdown.
            }
            finally
            {
                // The slot is released first. A close event that arrived while this worker still
                // held the slot was refused by TryAdd, so if the lease remains and the sockets are
                // dead, a new worker is started here.
                _marketDepthSubscriptionWorkers.TryRemove(key, out _);
                if (!cancellationToken.IsCancellationRequested
                    && _marketDepthLeases.TryGet(key,
                        out KucoinMarketDepthLeaseSnapshot _)
                    && !AreMarketDepthSocketsAlive(key, marketType))
                    EnsureMarketDepthRecoveryWorker(marketType, symbol);
            }
        }

        /// <summary>
        /// Depth and ticker sockets must both be registered and alive; futures also need a live
        /// instrument socket, while spot ignores it.
        /// </summary>
        private bool AreMarketDepthSocketsAlive(
            string key,
            KucoinMarketType marketType)
        {
            bool alive =
                _marketDepthWebSockets.TryGetValue(
                    key, out Guid depthId)
                && _webSocketClient.IsAlive(depthId)
                && _tickerWebSockets.TryGetValue(
                    key, out Guid tickerId)
                && _webSocketClient.IsAlive(tickerId);
            if (!alive
                || marketType != KucoinMarketType.Futures)
                return alive;
            return _instrumentWebSockets.TryGetValue(
                key, out Guid instrumentId)
                && _webSocketClient.IsAlive(instrumentId);
        }

        /// <summary>
        /// Dispatches by topic substring, ignoring case; a topic can match both checks, and a null
        /// topic matches neither.
        /// </summary>
        private void HandlePrivateWebSocketMessage(string topic, JToken data)
        {
            try
            {
                if (topic?.Contains("tradeOrders", StringComparison.OrdinalIgnoreCase) == true
                    || topic?.Contains("advancedOrders", StringComparison.OrdinalIgnoreCase) == true)
                {
                    HandlePrivateOrderUpdate(data);
                }
                if (topic?.Contains("marginMode", StringComparison.OrdinalIgnoreCase) == true)
                {
                    HandlePrivateMarginModeUpdate(data);
                }

                // Queued for every message, whatever its topic; repeated calls within a burst
                // merge into one refresh.
                QueueAccountRefresh();
            }
            catch (Exception exception)
            {
                // Handler errors are logged and swallowed, so one bad message cannot break the
                // socket callback.
                LogController.PrintDebug("[KUCOIN-PRIVATE-WS] Message handling failed for " + topic + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Reads a JSON object whose property names are contracts and whose values are margin
        /// modes; a payload that is not an object is ignored.
        /// </summary>
        private void HandlePrivateMarginModeUpdate(JToken data)
        {
            if (data is not JObject payload)
            {
                return;
            }

            foreach (JProperty property in payload.Properties())
            {
                string contract = property.Name;
                string mode = NormalizeMarginMode(property.Value?.ToString());
                if (!string.IsNullOrWhiteSpace(contract)
                    && !string.IsNullOrWhiteSpace(mode))
                {
                    // Entries with an empty contract or an empty normalized mode are skipped; a
                    // later update overwrites the stored mode for a contract.
                    _futuresMarginModes[contract] = mode;
                }
            }
        }

        /// <summary>
        /// Applies a private order event to the tracked order or order group that it identifies.
        /// </summary>
        private void HandlePrivateOrderUpdate(JToken data)
        {
            if (data == null)
            {
                return;
            }

            // Either identifier may be absent; resolution tries both.
            string orderId = data["orderId"]?.ToString();
            string clientOid = data["clientOid"]?.ToString();
            IReadOnlyList<Order> liveOrders = ResolveLiveOrders(orderId, clientOid);
            if (liveOrders.Count == 0)
            {
                return;
            }

            // The replacement tracker decides whether this event belongs to the resolved order;
            // when it refuses, the event is dropped.
            if (!_spotOrderReplacements.TryAdoptSnapshotIdentity(
                    liveOrders[0],
                    orderId,
                    clientOid,
                    out bool identityAdopted))
            {
                return;
            }

            // When the tracker adopts this event's identity, the alter hold for that client id is
            // cleared.
            if (identityAdopted)
            {
                ClearSpotAlterHold(clientOid, null);
            }

            // The status snapshot is applied through the first resolved order, also for a linked
            // group.
            ApplyOrderStatusSnapshotForIdentity(liveOrders[0], orderId, data);
        }

        private Order ResolveLiveOrder(string orderId, string clientOid)
        {
            return ResolveLiveOrders(orderId, clientOid).FirstOrDefault();
        }

        /// <summary>
        /// Order of lookup: a superseded order id gives nothing, then linked groups by order id and
        /// by client id, then single orders by order id and by client id.
        /// </summary>
        private IReadOnlyList<Order> ResolveLiveOrders(
            string orderId,
            string clientOid)
        {
            if (_spotOrderReplacements.IsSuperseded(orderId))
            {
                return Array.Empty<Order>();
            }

            if (!string.IsNullOrWhiteSpace(orderId)
                && _linkedLiveOrdersByOrderId.TryGetValue(
                    orderId, out IReadOnlyList<Order> linkedOrders))
            {
                return linkedOrders;
            }

            if (!string.IsNullOrWhiteSpace(clientOid)
                && _linkedLiveOrdersByClientOid.TryGetValue(
                    clientOid, out linkedOrders))
            {
                return linkedOrders;
            }
            if (!string.IsNullOrWhiteSpace(orderId)
                && _liveOrdersByOrderId.TryGetValue(orderId, out Order byOrderId))
            {
                // A single tracked order is wrapped in a one-element list, so callers handle
                // groups and single orders the same way.
                return [byOrderId];
            }

            if (!string.IsNullOrWhiteSpace(clientOid)
                && _liveOrdersByClientOid.TryGetValue(clientOid, out Order byClientOid))
            {
                return [byClientOid];
            }

            return Array.Empty<Order>();
        }

        /// <summary>
        /// Maps a KuCoin order payload to an order state; the checks run in a fixed order, and the
        /// first match wins.
        /// </summary>
        internal static OrderState? ResolveOrderState(JToken data)
        {
            string status = data["status"]?.ToString();
            string type = data["type"]?.ToString();
            string reason = data["reason"]?.ToString();
            string orderType = data["orderType"]?.ToString();
            string matchType = data["matchType"]?.ToString();
            bool cancelExist = ToBool(data["cancelExist"]);

            // The text fields are joined so that one substring search covers them all; absent
            // fields add empty text.
            string combined = $"{status} {type} {reason} {orderType} {matchType}";
            // Several field spellings are accepted, and each size defaults to 0 when absent.
            double remainSize = ToDouble(data["remainSize"] ?? data["remainingSize"] ?? data["remainQty"], 0d);
            double filledSize = ToDouble(data["dealSize"] ?? data["filledSize"] ?? data["filledQty"], 0d);
            double cancelledSize = ToDouble(data["cancelledSize"] ?? data["canceledSize"] ?? data["cancelSize"], 0d);
            JToken activeToken = data["active"] ?? data["isActive"];
            // Active is true only when the field exists and converts to true.
            bool active = activeToken != null && ToBool(activeToken);

            // Cancellation beats everything else: an order with some fill and any cancelled size
            // reports Cancelled, not PartFilled.
            if (cancelExist
                || cancelledSize > 0
                || combined.Contains("cancel", StringComparison.OrdinalIgnoreCase))
            {
                return OrderState.Cancelled;
            }

            if (combined.Contains("reject", StringComparison.OrdinalIgnoreCase))
            {
                return OrderState.Rejected;
            }

            if (combined.Contains("expired", StringComparison.OrdinalIgnoreCase))
            {
                return OrderState.Expired;
            }

            // For example, dealSize 2 with remainSize 3 gives PartFilled.
            if (filledSize > 0 && remainSize > 0)
            {
                return OrderState.PartFilled;
            }

            // A missing remaining size reads as 0, so a "match" event without size fields, or
            // dealSize 5 with remainSize 0, gives Filled.
            if ((filledSize > 0 && remainSize <= 0)
                || combined.Contains("filled", StringComparison.OrdinalIgnoreCase)
                || (combined.Contains("match", StringComparison.OrdinalIgnoreCase) && remainSize <= 0))
            {
                return OrderState.Filled;
            }

            // Reached only without any fill signal, so "done" on an inactive order means it ended
            // unfilled.
            if (combined.Contains("done", StringComparison.OrdinalIgnoreCase) && !active)
            {
                return OrderState.Cancelled;
            }

            if (active
                || combined.Contains("open", StringComparison.OrdinalIgnoreCase)
                || combined.Contains("new", StringComparison.OrdinalIgnoreCase)
                || combined.Contains("active", StringComparison.OrdinalIgnoreCase)
                || combined.Contains("received", StringComparison.OrdinalIgnoreCase)
                || combined.Contains("update", StringComparison.OrdinalIgnoreCase))
            {
                return OrderState.Working;
            }

            // Null means the payload shows no recognizable state.
            return null;
        }

        /// <summary>
        /// Single-order form of RemoveLiveOrderGroup; a null order still removes entries by any
        /// explicit ids given.
        /// </summary>
        private void RemoveLiveOrder(Order order, string orderId = null, string clientOid = null)
        {
            RemoveLiveOrderGroup(
                order == null ? Array.Empty<Order>() : [order],
                orderId,
                clientOid);
        }

        /// <summary>
        /// Removes an order group from all four indexes; missing ids are taken from the first
        /// order.
        /// </summary>
        private void RemoveLiveOrderGroup(
            IReadOnlyCollection<Order> orders,
            string orderId = null,
            string clientOid = null)
        {
            Order primaryOrder = orders?.FirstOrDefault();
            orderId = orderId
                ?? GetKucoinOrderId(primaryOrder);
            clientOid = clientOid ?? primaryOrder?.Guid;

            if (!string.IsNullOrWhiteSpace(orderId))
            {
                _liveOrdersByOrderId.TryRemove(orderId, out _);
                _linkedLiveOrdersByOrderId.TryRemove(orderId, out _);
            }

            if (!string.IsNullOrWhiteSpace(clientOid))
            {
                _liveOrdersByClientOid.TryRemove(clientOid, out _);
                _linkedLiveOrdersByClientOid.TryRemove(clientOid, out _);
            }

            // Members may also be indexed by their own client ids, so each member's Guid is
            // removed from the single-order index.
            foreach (Order linkedOrder in orders ?? Array.Empty<Order>())
            {
                if (!string.IsNullOrWhiteSpace(linkedOrder?.Guid))
                {
                    _liveOrdersByClientOid.TryRemove(linkedOrder.Guid, out _);
                }
            }
        }

        /// <summary>
        /// Only Filled, Cancelled and Rejected count as final here.
        /// </summary>
        private static bool IsFinalOrderState(OrderState state)
        {
            return state == OrderState.Filled
                || state == OrderState.Cancelled
                || state == OrderState.Rejected;
        }

        /// <summary>
        /// Background loop: each pass waits one interval, then refreshes the account and reconciles
        /// open orders; errors are logged and the loop continues until cancellation.
        /// </summary>
        private async Task PollAccountState(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(AccountRefreshInterval, cancellationToken).ConfigureAwait(false);
                    await RefreshAccountState().ConfigureAwait(false);
                    await ReconcileTrackedOpenOrders().ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception exception)
                {
                    LogController.PrintDebug("[KUCOIN] Account refresh failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// The gate lets only one refresh run at a time, whether it comes from polling, a coalesced
        /// refresh or reconnect reconciliation.
        /// </summary>
        private async Task RefreshAccountState()
        {
            await _accountRefreshGate.WaitAsync().ConfigureAwait(false);
            try
            {
                IReadOnlyList<KucoinAccountSummary> summaries =
                    await GetAccountSummaries().ConfigureAwait(false);
                if (summaries.Count == 0)
                {
                    // With no summaries, futures positions are not refreshed either.
                    return;
                }

                foreach (KucoinAccountSummary summary in summaries)
                {
                    PublishAccountSummary(summary);
                }

                await RefreshFuturesPositions().ConfigureAwait(false);
            }
            finally
            {
                _accountRefreshGate.Release();
            }
        }

        /// <summary>
        /// Coalesces refreshes: the compare-exchange lets only the caller that flips the flag from
        /// 0 to 1 start a run, and later calls return until the run resets it.
        /// </summary>
        private void QueueAccountRefresh()
        {
            if (Interlocked.CompareExchange(
                    ref _accountRefreshQueued, 1, 0) != 0)
            {
                return;
            }

            _ = RunQueuedAccountRefresh();
        }

        private async Task RunQueuedAccountRefresh()
        {
            try
            {
                CancellationToken cancellationToken =
                    _accountPollingCts?.Token ?? CancellationToken.None;
                // The 200 ms wait lets a burst of messages settle, so ten updates inside it
                // produce one refresh.
                await Task.Delay(
                    TimeSpan.FromMilliseconds(200),
                    cancellationToken).ConfigureAwait(false);
                // Conditions are checked again after the wait, since private access may have been
                // turned off meanwhile.
                if (!(IsGatewayAuthMode || _privateWebSocketsStarted)
                    || !HasPrivateAccessConfiguration())
                    return;

                await RefreshAccountState().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Adapter shutdown while waiting for the private-stream burst
                // to complete.
            }
            catch (Exception exception)
            {
                LogController.PrintDebug(
                    "[KUCOIN] Coalesced account refresh failed: " +
                    exception.Message);
            }
            finally
            {
                // The reset runs on success, failure and cancellation, so a failed run never
                // blocks later refreshes.
                Interlocked.Exchange(ref _accountRefreshQueued, 0);
            }
        }

        private void QueuePrivateStateReconciliation(
            KucoinMarketType marketType)
        {
            // At most one pending reconciliation per market type; repeated reconnects before it
            // runs are merged.
            if (!_privateReconciliationQueue.TryAdd(marketType, 0))
                return;
            _ = RunQueuedPrivateStateReconciliation(marketType);
        }

        private async Task RunQueuedPrivateStateReconciliation(
            KucoinMarketType marketType)
        {
            try
            {
                CancellationToken cancellationToken =
                    _accountPollingCts?.Token ?? CancellationToken.None;
                await Task.Delay(
                        TimeSpan.FromMilliseconds(300),
                        cancellationToken)
                    .ConfigureAwait(false);
                // Skipped if private streams were stopped or credentials removed during the 300 ms
                // wait.
                if (!_privateWebSocketsStarted || !HasApiCredentials()) return;
                await RefreshAccountState().ConfigureAwait(false);
                await ReconcileTrackedOpenOrders(marketType)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Adapter shutdown.
            }
            catch (Exception exception)
            {
                LogController.PrintDebug(
                    $"[KUCOIN-PRIVATE-WS] {marketType} reconnect reconciliation failed: " +
                    exception.Message);
            }
            finally
            {
                _privateReconciliationQueue.TryRemove(marketType, out _);
            }
        }

        /// <summary>
        /// Refreshes balances before reconciling orders, in that order.
        /// </summary>
        private async Task RefreshAndReconcilePrivateState()
        {
            await RefreshAccountState().ConfigureAwait(false);
            await ReconcileTrackedOpenOrders().ConfigureAwait(false);
        }

        /// <summary>
        /// Turns one account summary into an AccountChanged event; futures summaries get a
        /// settlement scope and profit figures, spot summaries report zero profit.
        /// </summary>
        private void PublishAccountSummary(KucoinAccountSummary summary)
        {
            if (summary == null)
            {
                return;
            }

            bool isFutures = string.Equals(summary.AccountType, "futures", StringComparison.OrdinalIgnoreCase);
            string settlement = isFutures
                ? KucoinProviderScopes.NormalizeFuturesSettlement(summary.Currency)
                : null;
            // An unsupported futures settlement raises a safety hold and publishes nothing for
            // this summary.
            if (isFutures && settlement == null)
            {
                string message =
                    "KuCoin Futures account settlement '" +
                    (summary.Currency ?? "unknown") +
                    "' is unsupported; account routing remains held.";
                SetPrivateStateSafetyHold(
                    "account:Futures:settlement",
                    message);
                LogController.Print("[KUCOIN] " + message, true);
                return;
            }
            if (isFutures)
            {
                // A supported settlement clears the hold that an earlier unsupported summary may
                // have set.
                _reconciliationSafetyHolds.TryRemove(
                    "account:Futures:settlement",
                    out _);
            }
            double unrealized = isFutures
                ? summary.Unrealized ?? 0
                : 0;

            if (isFutures)
            {
                // TryAdd keeps only the first baseline seen for each settlement, balance minus
                // unrealized, so later summaries are measured against it.
                _initialFuturesAccountEquity.TryAdd(
                    settlement,
                    summary.Balance - unrealized);
            }

            double startingCapital =
                isFutures
                    ? _initialFuturesAccountEquity.TryGetValue(
                        settlement, out double initialEquity)
                        ? initialEquity
                        : summary.Balance
                    : summary.Balance;

            double realized;
            if (!isFutures)
                realized = 0;
            else if (summary.Realized.HasValue)
                realized = summary.Realized.Value;
            else
                realized = summary.Balance - startingCapital - unrealized;

            AccountChanged?.Invoke(
                this,
                new AccountChangedResponse
                {
                    StartingCapital = startingCapital,
                    Realized = realized,
                    Unrealized = unrealized,
                    AvailableBalance = summary.AvailableBalance,
                    ExternalAccountId = string.IsNullOrWhiteSpace(summary.AccountId)
                        ? (isFutures
                            ? "Futures-" + settlement
                            : summary.AccountType)
                        : summary.AccountId,
                    ExternalAccountCurrency = summary.Currency,
                    ProviderScopeKey = isFutures
                        ? KucoinProviderScopes.ForFuturesSettlement(settlement)
                        : "kucoin:spot",
                    ProviderDisplayName = isFutures
                        ? "KuCoin Futures " + settlement
                        : "KuCoin Spot"
                });
        }
    }
}
