/*
 * Fetches Hyperliquid candle history in throttled chunks, with a per-chunk timeout and a direct
 * fallback, and trims and optionally re-aggregates the result. It also registers and removes live
 * candle callbacks, loads account state, and submits orders after checking price, quantity and
 * leverage. The historical path shares HistoricalRequestThrottle across calls. Live subscriptions
 * are tracked in _liveCallbacks, _liveSubscriptions and _liveTradeSubscriptions, all keyed by
 * request. Leverage already set per symbol is cached in _configuredLeverageBySymbol, and failures
 * are reported to callers through the Message property.
 */
using CryptoExchange.Net.Authentication;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Hyperliquid.Enums;
using GalteVan.Core.DataProviders.Hyperliquid.Models.Request;
using GalteVan.Core.DataProviders.Hyperliquid.Models.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Managers;
using GalteVan.Core.Market;
using HyperLiquid.Net.Clients;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CoreOrder = GalteVan.Core.Market.Order;
using HyperLiquidEnums = HyperLiquid.Net.Enums;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    public sealed partial class HyperliquidClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider, IDisposable
    {
        /// <summary>
        /// Any request that is not a HyperliquidHistoricalDataRequest gets an empty candle list
        /// instead of an exception.
        /// </summary>
        public async Task<IResponse> GetHistoricalData(IRequest request)
        {
            if (request is not HyperliquidHistoricalDataRequest historicalRequest)
            {
                return new HistoricalDataResponse { Candles = new List<IHistoricalCandle>() };
            }

            var requestedStart = EnsureUtc(historicalRequest.StartDate);
            var requestedEnd = EnsureUtc(historicalRequest.EndDate);
            var utcNow = DateTime.UtcNow;
            // The end is capped at the current UTC time, so a range set in the future stops at
            // now.
            var end = requestedEnd > utcNow
                ? utcNow
                : requestedEnd;
            var intervalDuration = GetIntervalDuration(historicalRequest.Interval);
            // The start is floored to an interval boundary so chunk edges fall on candle open
            // times.
            var start = FloorUtc(requestedStart, intervalDuration);
            end = AlignHistoricalEndToInterval(end, intervalDuration);
            // The interval under way is included. A range that ends at its start or earlier
            // returns an empty list without any request.
            if (end <= start)
            {
                return new HistoricalDataResponse { Candles = new List<IHistoricalCandle>() };
            }

            // The window reaches back 4800 intervals from now, floored. For a one-hour interval
            // that is 4800 hours, or 200 days. For one-minute candles it is 80 hours.
            var oldestReasonableUtc = FloorUtc(utcNow.AddTicks(-(intervalDuration.Ticks * 4800)), intervalDuration);
            // When even the end is older than the window, no request is sent at all.
            if (end < oldestReasonableUtc)
            {
                LogController.PrintDebug(
                    $"[HYPERLIQUID] Historical request skipped for {historicalRequest.Symbol} {historicalRequest.Interval} {start:yyyy-MM-dd HH:mm:ss} -> {end:yyyy-MM-dd HH:mm:ss} UTC: entire range is outside the provider's practical retention window.");
                return new HistoricalDataResponse { Candles = new List<IHistoricalCandle>() };
            }
            // A range that only partly falls outside the window is shortened at its start and then
            // fetched.
            if (start < oldestReasonableUtc)
            {
                LogController.PrintDebug(
                    $"[HYPERLIQUID] Historical request start for {historicalRequest.Symbol} {historicalRequest.Interval} was clamped from {start:yyyy-MM-dd HH:mm:ss} to {oldestReasonableUtc:yyyy-MM-dd HH:mm:ss} UTC because older candles are outside the provider's practical retention window.");
                start = oldestReasonableUtc;
            }

            var allCandles = new List<HistoricalCandle>();
            var requestStart = start;
            // Only the message of the most recent failed chunk is kept. It is used only if the
            // whole fetch ends with no candles.
            string lastChunkError = null;
            // This counts chunks in a row where the library call gave no candles. It goes back to
            // zero only when a library call succeeds with data.
            var consecutiveProviderFailures = 0;

            while (requestStart <= end)
            {
                historicalRequest.CancellationToken.ThrowIfCancellationRequested();

                // Each chunk spans 239 intervals past its start with both ends inclusive, so it
                // holds at most 240 candles. With one-minute candles, a chunk from 10:00 ends at
                // 13:59.
                var requestEnd = requestStart.AddTicks(intervalDuration.Ticks * 239);
                if (requestEnd > end)
                {
                    requestEnd = end;
                }

                // The throttle is acquired before the try block. A cancelled wait therefore leaves
                // nothing to release, while everything after it, including the fallback, releases
                // in finally.
                await HistoricalRequestThrottle.WaitAsync(historicalRequest.CancellationToken).ConfigureAwait(false);
                try
                {
                    var chunkCandles = new List<HistoricalCandle>();
                    var providerHadError = false;
                    var errorMessage = "provider returned no error message";
                    // After two chunks in a row fail this way, the library call is skipped.
                    // Because the counter resets only on a library success, every later chunk of
                    // this fetch goes straight to the direct fallback.
                    if (consecutiveProviderFailures < 2)
                    {
                        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                        LogController.PrintDebug($"[HYPERLIQUID] Historical request begin: {historicalRequest.Symbol} {historicalRequest.Interval} {requestStart:yyyy-MM-dd HH:mm:ss} -> {requestEnd:yyyy-MM-dd HH:mm:ss}");
                        // The linked source cancels the library call after 25 seconds, or as soon
                        // as the caller cancels.
                        using var requestTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(historicalRequest.CancellationToken);
                        requestTimeoutCts.CancelAfter(TimeSpan.FromSeconds(25));
                        var requestTask = _restClient.FuturesApi.ExchangeData.GetKlinesAsync(
                            historicalRequest.Symbol,
                            historicalRequest.Interval,
                            requestStart,
                            requestEnd,
                            requestTimeoutCts.Token);
                        // A 30-second delay guards against a call that ignores its token. If the
                        // delay finishes first, the chunk is treated as timed out.
                        var completedTask = await Task.WhenAny(
                            requestTask,
                            Task.Delay(TimeSpan.FromSeconds(30), historicalRequest.CancellationToken)).ConfigureAwait(false);
                        if (!ReferenceEquals(completedTask, requestTask))
                        {
                            requestTimeoutCts.Cancel();
                            // The abandoned task's Exception is read so that a later fault is
                            // observed. This keeps it from being raised as an unobserved task
                            // exception.
                            _ = requestTask.ContinueWith(
                                completed =>
                                {
                                    if (completed.IsFaulted)
                                    {
                                        _ = completed.Exception;
                                    }
                                },
                                CancellationToken.None,
                                TaskContinuationOptions.ExecuteSynchronously,
                                TaskScheduler.Default);
                            // This exception leaves the whole method, not just this chunk. Candles
                            // already gathered are dropped, while the finally block still releases
                            // the throttle.
                            throw new TimeoutException($"Hyperliquid historical data request timed out for {historicalRequest.Symbol} {historicalRequest.Interval} {requestStart:yyyy-MM-dd HH:mm} - {requestEnd:yyyy-MM-dd HH:mm} UTC.");
                        }
                        var result = await AwaitHyperliquidHistoricalRequestAsync(requestTask, historicalRequest, requestStart, requestEnd).ConfigureAwait(false);
                        stopwatch.Stop();
                        LogController.PrintDebug($"[HYPERLIQUID] Historical request end: {historicalRequest.Symbol} success={result.Success} count={result.Data?.Count() ?? 0} ms={stopwatch.ElapsedMilliseconds}");
                        var klines = result.Data?.ToList();
                        // A successful call that returns no candles still counts as a failure.
                        // However, providerHadError stays false, so the chunk is treated as empty
                        // rather than as an error.
                        if (result.Success && klines != null && klines.Count > 0)
                        {
                            consecutiveProviderFailures = 0;
                            chunkCandles.AddRange(klines.Select(x => MapHistoricalCandle(historicalRequest.Symbol, x)));
                        }
                        else
                        {
                            consecutiveProviderFailures++;
                            // An error is only recorded when the call failed and the library
                            // supplied an error object.
                            providerHadError = !result.Success && result.Error != null;
                            if (!result.Success)
                            {
                                errorMessage = result.Error?.Message ?? errorMessage;
                            }
                        }
                    }

                    // The direct fallback runs whenever this chunk has no candles: the library
                    // call was skipped, failed, or came back empty.
                    if (chunkCandles.Count == 0)
                    {
                        var directKlines = await GetHistoricalCandlesDirectChunkedAsync(
                            historicalRequest.Symbol,
                            historicalRequest.Interval,
                            requestStart,
                            requestEnd,
                            historicalRequest.CancellationToken).ConfigureAwait(false);

                        // When the fallback returns data, any library error for this chunk is
                        // dropped and not kept in lastChunkError.
                        if (directKlines.Count > 0)
                        {
                            LogController.PrintDebug(
                                $"[HYPERLIQUID] Direct historical fallback used for {historicalRequest.Symbol} {historicalRequest.Interval} {requestStart:yyyy-MM-dd HH:mm:ss} -> {requestEnd:yyyy-MM-dd HH:mm:ss} UTC; received {directKlines.Count:N0} candles.");
                            chunkCandles.AddRange(directKlines);
                        }
                        else if (providerHadError)
                        {
                            lastChunkError = errorMessage;
                            LogController.Print($"Hyperliquid historical chunk skipped for {historicalRequest.Symbol} {historicalRequest.Interval} {requestStart:yyyy-MM-dd HH:mm:ss} -> {requestEnd:yyyy-MM-dd HH:mm:ss} UTC after provider and direct fallback failed: {errorMessage}", true);
                        }
                        else
                        {
                            LogController.PrintDebug(
                                $"[HYPERLIQUID] Historical chunk had no candles for {historicalRequest.Symbol} {historicalRequest.Interval} {requestStart:yyyy-MM-dd HH:mm:ss} -> {requestEnd:yyyy-MM-dd HH:mm:ss} UTC; continuing to the next chunk.");
                        }
                    }

                    allCandles.AddRange(chunkCandles);
                }
                finally
                {
                    HistoricalRequestThrottle.Release();
                }

                // The loop stops after the chunk that reaches the aligned end, so no delay is
                // spent after the last chunk.
                if (requestEnd >= end)
                {
                    break;
                }

                // The pause is taken only between chunks, and it can be cancelled by the caller's
                // token.
                await Task.Delay(HistoricalRequestDelay, historicalRequest.CancellationToken).ConfigureAwait(false);
                // The next chunk starts one millisecond after this chunk's end, so the two do not
                // share an endpoint.
                requestStart = requestEnd.AddMilliseconds(1);
            }

            // Chunk errors are fatal only when nothing at all was fetched. A partial success
            // returns its candles, and the failed chunks are only logged.
            if (allCandles.Count == 0 && lastChunkError != null)
            {
                throw new InvalidOperationException($"Hyperliquid historical data request failed for {historicalRequest.Symbol} {historicalRequest.Interval} {start:yyyy-MM-dd HH:mm:ss} -> {end:yyyy-MM-dd HH:mm:ss} UTC: {lastChunkError}");
            }

            // Candles are normalized first and then cut to [start, end]. This drops anything the
            // provider or the fallback returned outside the aligned and clamped range. A length
            // that is no exchange interval is then made from them.
            var candles = NormalizeHistoricalCandles(allCandles, historicalRequest.Symbol, intervalDuration)
                .Where(x => x.Time >= start && x.Time <= end)
                .Cast<IHistoricalCandle>()
                .ToList();
            // BarLength takes precedence. BarMonths is used only when no BarLength is set, and
            // with neither set the exchange candles are returned as they are.
            if (historicalRequest.BarLength is TimeSpan barLength)
                candles = HistoricalDataManager.Aggregate(candles, barLength).ToList();
            else if (historicalRequest.BarMonths is int barMonths)
                candles = HistoricalDataManager.Aggregate(candles, TimeSpan.Zero, barMonths).ToList();

            return new HistoricalDataResponse { Candles = candles };
        }

        /// <summary>
        /// A request of the wrong type, or a null callback, is ignored without any error.
        /// </summary>
        public void SubscribeToLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
        {
            if (request is not HyperliquidLiveDataRequest liveRequest || callback == null)
            {
                return;
            }

            var key = GetLiveKey(liveRequest);
            // The callback list is shared across threads and is a plain List, so every read and
            // write of it is done under a lock on the list itself.
            var callbacks = _liveCallbacks.GetOrAdd(key, _ => new List<Action<string, IEnumerable<ICandle>>>());
            lock (callbacks)
            {
                // Registering the same callback twice for a key leaves a single entry.
                if (!callbacks.Contains(callback))
                {
                    callbacks.Add(callback);
                }
            }

            // A stream is opened only when no subscription is stored for the key. The call is not
            // awaited, so this method returns before the stream is live.
            if (!_liveSubscriptions.ContainsKey(key))
            {
                _ = SubscribeToLiveAsync(liveRequest, key);
            }
        }

        /// <summary>
        /// The stream is kept open while other callbacks remain for the same key. It is closed only
        /// when the last callback for the key goes away.
        /// </summary>
        public void UnSubscribeFromLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
        {
            if (request is not HyperliquidLiveDataRequest liveRequest || callback == null)
            {
                return;
            }

            var key = GetLiveKey(liveRequest);
            if (!_liveCallbacks.TryGetValue(key, out var callbacks))
            {
                return;
            }

            lock (callbacks)
            {
                // Removing a callback that is not in the list has no effect. The stream still
                // stays open while the list is not empty.
                callbacks.Remove(callback);
                if (callbacks.Count > 0)
                {
                    return;
                }
            }

            // Once the list is empty, the key is removed before its subscription is closed.
            // Closing is not awaited.
            _liveCallbacks.TryRemove(key, out _);

            if (_liveSubscriptions.TryRemove(key, out var subscription))
            {
                _ = subscription.CloseAsync();
            }

            var tradeKey = GetLiveTradeKey(liveRequest);
            // The trade subscription is shared per trade key. It is closed only when
            // HasLiveCallbacksForSymbol finds no remaining callbacks for that key.
            if (!HasLiveCallbacksForSymbol(tradeKey) && _liveTradeSubscriptions.TryRemove(tradeKey, out var tradeSubscription))
            {
                _ = tradeSubscription.CloseAsync();
            }
        }

        /// <summary>
        /// When a block reason exists, it is stored in Message and nothing is fetched or
        /// subscribed. Otherwise account state is loaded, then open orders, then the account
        /// streams are opened, in that order.
        /// </summary>
        public async Task InitAccount()
        {
            var accountStateBlockReason = GetAccountStateBlockReason();
            if (accountStateBlockReason != null)
            {
                Message = accountStateBlockReason;
                LogController.Print("Hyperliquid account state skipped: " + Message, true);
                return;
            }

            await RefreshAccountState().ConfigureAwait(false);
            await RefreshOpenOrders().ConfigureAwait(false);
            await SubscribeToAccountStreams().ConfigureAwait(false);
        }

        /// <summary>
        /// Validation failures before the try block set Message and publish a Rejected copy of the
        /// order. Exceptions thrown there, such as from price resolution, reach the caller. After
        /// the order has been published as Submitted, every failure is turned into a Rejected
        /// publication instead.
        /// </summary>
        public async Task SubmitOrder(IRequest request)
        {
            // An invalid request only sets Message. No order is published, because there is no
            // order to reject.
            if (request is not SubmitOrderRequest submitRequest || submitRequest.Order == null)
            {
                Message = "Hyperliquid order submission received an invalid order request.";
                return;
            }

            var tradingBlockReason = GetTradingBlockReason();
            if (tradingBlockReason != null)
            {
                Message = tradingBlockReason;
                LogController.Print("Hyperliquid order rejected before submission: " + Message, true);
                PublishOrder(CloneOrder(submitRequest.Order, OrderState.Rejected));
                return;
            }

            // The order is worked on as a Submitted clone. The caller's order is changed only
            // through the identifier and wallet copies below.
            var order = CloneOrder(submitRequest.Order, OrderState.Submitted);
            var symbol = NormalizeSymbol(order.Instrument?.Symbol);
            var orderPrice = await ResolveExecutionPriceAsync(order, symbol).ConfigureAwait(false);
            var triggerPrice = ResolveTriggerPrice(order);
            // Order types that need a trigger price are rejected here when none can be resolved.
            // The log records both the limit and the stop values to show why.
            if (RequiresTriggerPrice(order) && !triggerPrice.HasValue)
            {
                Message = "Hyperliquid stop order requires a valid trigger price.";
                LogController.Print(
                    $"Hyperliquid order rejected before submission for {symbol}: {Message} type={order.OrderType} limit={order.LimitPrice.ToString("0.########", CultureInfo.InvariantCulture)} stop={order.StopPrice.ToString("0.########", CultureInfo.InvariantCulture)}.",
                    true);
                PublishOrder(CloneOrder(order, OrderState.Rejected));
                return;
            }

            ApplyNormalizedOrderPrices(order, orderPrice, triggerPrice);
            // Prices are normalized before this check, so a market order with no reference price
            // fails here with its prices already applied.
            if (order.OrderType == OrderType.Market && orderPrice <= 0)
            {
                Message = "Hyperliquid market order requires a live order book or instrument reference price.";
                LogController.Print("Hyperliquid order rejected before submission for " + symbol + ": " + Message, true);
                PublishOrder(CloneOrder(order, OrderState.Rejected));
                return;
            }

            if (!TryPrepareOrderQuantity(order, symbol, orderPrice, out var normalizedQuantity, out var quantityError))
            {
                Message = quantityError;
                LogController.Print("Hyperliquid order rejected before submission for " + symbol + ": " + Message, true);
                PublishOrder(CloneOrder(order, OrderState.Rejected));
                return;
            }

            // From here the order is recorded and published as Submitted before anything is sent.
            // Exchange identifiers are copied back to the caller's order so later updates can be
            // matched to it, and so is the wallet it is sent from, whose order it stays.
            var clientOrderId = GetOrCreateClientOrderId(order);
            order.ExternalAccountId = submitRequest.Order.ExternalAccountId = _options.MainWalletAddress;
            CopyExchangeOrderIdentifiers(order, submitRequest.Order);
            RememberOrder(order);
            PublishOrder(order);

            try
            {
                var hyperInstrument = ReadHyperliquidInstrument(order.Instrument);
                // The leverage for the audit log is worked out the same way EnsureLeverageAsync
                // does it, so both agree on the value.
                var appliedLeverage = ResolveOrderLeverage(order, hyperInstrument);
                // A leverage failure has already set Message and logged the reason inside
                // EnsureLeverageAsync. Only the rejection is published here.
                if (!await EnsureLeverageAsync(order, symbol).ConfigureAwait(false))
                {
                    PublishOrder(CloneOrder(order, OrderState.Rejected));
                    return;
                }

                var hyperOrderType = ToHyperOrderType(order);
                var reduceOnly = IsReduceOnlyAction(order.OrderAction);
                LogHyperliquidOrderSubmitAudit(
                    order,
                    symbol,
                    orderPrice,
                    triggerPrice,
                    normalizedQuantity,
                    appliedLeverage,
                    hyperInstrument,
                    reduceOnly,
                    clientOrderId);

                var result = await _restClient.FuturesApi.Trading.PlaceOrderAsync(
                    symbol,
                    ToHyperOrderSide(order.OrderAction),
                    hyperOrderType,
                    normalizedQuantity,
                    ToDecimalPrice(orderPrice),
                    ToTimeInForce(order.OrderType, order.TimeInForce),
                    reduceOnly,
                    clientOrderId: clientOrderId,
                    triggerPrice: triggerPrice,
                    tpSlType: ToTpSlType(order.OrderType)).ConfigureAwait(false);

                if (!result.Success)
                {
                    Message = BuildExchangeFailureMessage(result.Error, result.Data, "Hyperliquid order submission failed.");
                    LogController.Print("Hyperliquid order submission failed for " + symbol + ": " + Message, true);
                    PublishOrder(CloneOrder(order, OrderState.Rejected));
                    // A reduce-only order that the exchange rejects for a position mismatch
                    // triggers a refresh of account state, so local position data can catch up.
                    if (reduceOnly && IsReduceOnlyPositionMismatch(Message))
                    {
                        await RefreshAccountState().ConfigureAwait(false);
                    }
                    return;
                }

                ApplyOrderResult(order, result.Data, clientOrderId);
                LogHyperliquidOrderAcceptedAudit(
                    order,
                    symbol,
                    orderPrice,
                    normalizedQuantity,
                    appliedLeverage,
                    reduceOnly,
                    clientOrderId,
                    result.Data);
                // Identifiers are copied again because ApplyOrderResult can add the exchange's
                // order identifiers, which the caller's order needs for matching later updates.
                CopyExchangeOrderIdentifiers(order, submitRequest.Order);
                PublishOrder(order);
                // Account state is refreshed after every accepted order.
                await RefreshAccountState().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                LogController.Print("Hyperliquid order submission failed: " + ex.Message, true);
                PublishOrder(CloneOrder(order, OrderState.Rejected));
            }
        }

        /// <summary>
        /// Returns whether the order may go ahead. Leverage is sent to the exchange only when it
        /// differs from the cached value for the symbol, and a blank symbol is let through
        /// untouched.
        /// </summary>
        private async Task<bool> EnsureLeverageAsync(CoreOrder order, string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return true;
            }

            var hyperInstrument = ReadHyperliquidInstrument(order?.Instrument);
            var leverage = ResolveOrderLeverage(order, hyperInstrument);
            // Instruments flagged OnlyIsolated use isolated margin, and all others use cross
            // margin.
            var marginType = hyperInstrument?.OnlyIsolated == true
                ? HyperLiquidEnums.MarginType.Isolated
                : HyperLiquidEnums.MarginType.Cross;
            // Spot instruments never call the exchange. Their cached leverage is set to 1.
            if (IsSpotHyperliquidInstrument(hyperInstrument))
            {
                _configuredLeverageBySymbol[symbol] = 1;
                return true;
            }

            if (_configuredLeverageBySymbol.TryGetValue(symbol, out var appliedLeverage)
                && appliedLeverage == leverage)
            {
                return true;
            }

            var result = await _restClient.FuturesApi.Trading.SetLeverageAsync(
                symbol,
                leverage,
                marginType).ConfigureAwait(false);

            if (!result.Success)
            {
                var detail = BuildExchangeFailureMessage(
                    result.Error,
                    null,
                    $"Hyperliquid rejected leverage update for {symbol} ({leverage}x {marginType}).");
                // The raw exchange detail is reworded for Message. A missing-API-wallet rejection
                // also stores that message in _tradingCredentialBlockReason.
                Message = BuildTradingActionFailureMessage(detail, symbol);
                if (IsMissingApiWalletMessage(detail))
                {
                    _tradingCredentialBlockReason = Message;
                }
                LogController.Print(
                    $"Hyperliquid leverage update failed for {symbol} ({leverage}x {marginType}): {Message}",
                    true);
                // The unaltered rejection goes only to the debug log, with wallet addresses
                // redacted.
                LogController.PrintDebug(
                    $"[HYPERLIQUID] Raw leverage update rejection for {symbol} ({leverage}x {marginType}): {RedactWalletAddresses(detail)}");
                return false;
            }

            // The value is cached only after the exchange accepts it, so a failed update is tried
            // again on the next order.
            _configuredLeverageBySymbol[symbol] = leverage;
            return true;
        }

        /// <summary>
        /// A null, zero or negative leverage becomes 1. The result is then capped by the
        /// instrument's maximum when that maximum is positive. For example, 50 with a maximum of 20
        /// gives 20, and 5 with no maximum gives 5.
        /// </summary>
        private static int ResolveOrderLeverage(CoreOrder order, HyperliquidInstrument hyperInstrument)
        {
            var leverage = Math.Max(1, order?.Leverage ?? 1);
            if (hyperInstrument?.MaxLeverage > 0)
            {
                leverage = Math.Min(leverage, hyperInstrument.MaxLeverage);
            }

            return leverage;
        }

        /// <summary>
        /// An instrument counts as spot when its type says so. Failing that, it counts as spot when
        /// it allows at most 1x leverage and either its description contains "Spot" or its symbol
        /// contains a slash. An instrument with a maximum of 3x is never treated as spot unless its
        /// type is Spot.
        /// </summary>
        private static bool IsSpotHyperliquidInstrument(HyperliquidInstrument instrument)
        {
            if (instrument == null)
            {
                return false;
            }

            if (instrument.Type == HyperliquidMarketType.Spot)
            {
                return true;
            }

            if (instrument.MaxLeverage <= 1)
            {
                return instrument.Description?.IndexOf("Spot", StringComparison.OrdinalIgnoreCase) >= 0
                    || instrument.Symbol?.IndexOf("/", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            return false;
        }
    }
}
