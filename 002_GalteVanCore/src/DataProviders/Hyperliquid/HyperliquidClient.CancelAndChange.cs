/*
 * Implements order cancel and edit against the Hyperliquid REST API, builds the historical and
 * live data requests, reference-counts order-book subscriptions, runs the live candle and trade
 * streams, and tears all of it down. The order methods publish a pending state before calling the
 * exchange, then publish either the confirmed state or a rollback to Working, and they set Message
 * on every failure. Depth subscriptions share three dictionaries keyed by BuildMarketDepthKey:
 * symbol, subscriber count and snapshot. Disconnect closes every socket subscription and then
 * clears these dictionaries, so depth and live subscriptions must be requested again after it.
 */
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Objects.Sockets;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Hyperliquid.Models;
using GalteVan.Core.DataProviders.Hyperliquid.Models.MarketData;
using GalteVan.Core.DataProviders.Hyperliquid.Models.Request;
using GalteVan.Core.DataProviders.Hyperliquid.MarketData;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using HyperLiquid.Net.Clients;
using HyperLiquid.Net.Enums;
using HyperLiquid.Net.Objects.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using OrderState = GalteVan.Core.Enums.OrderState;
using OrderType = GalteVan.Core.Enums.OrderType;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    public sealed partial class HyperliquidClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider, IDisposable
    {
        /// <summary>
        /// Deserializes the instrument's ProviderData XML into a HyperliquidInstrument. It returns
        /// null for a null instrument, for blank ProviderData, or when deserialization throws or
        /// yields another type, so callers must null-check the result.
        /// </summary>
        private static HyperliquidInstrument ReadHyperliquidInstrument(Instrument instrument)
        {
            if (string.IsNullOrWhiteSpace(instrument?.ProviderData))
            {
                return null;
            }

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(HyperliquidInstrument));
                using (StringReader reader = new StringReader(instrument.ProviderData))
                {
                    return serializer.Deserialize(reader) as HyperliquidInstrument;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Cancels by exchange order id when one is known, otherwise by client order id. A missing
        /// or wrong request type only sets Message and publishes nothing.
        /// </summary>
        public async Task CancelOrder(IRequest request)
        {
            CancelOrderRequest cancelRequest = request as CancelOrderRequest;
            if (cancelRequest == null || cancelRequest.Order == null)
            {
                Message = "Hyperliquid cancel received an invalid order request.";
                return;
            }

            // A non-null reason means trading is blocked, and the method returns before any order
            // state is published.
            string blockReason = GetTradingBlockReason();
            if (blockReason != null)
            {
                Message = blockReason;
                return;
            }

            // CancelSubmitted is published before the exchange call, so every failure path below
            // must publish Working again to undo it.
            Order order = CloneOrder(cancelRequest.Order, OrderState.CancelSubmitted);
            PublishOrder(order);

            try
            {
                string symbol = NormalizeSymbol(order.Instrument?.Symbol);
                long? orderId = GetOrderId(order);
                WebCallResult<CallResult[]> result;
                // The exchange id is preferred. The cancel goes out as a one-element batch.
                if (orderId.HasValue)
                {
                    result = await _restClient.FuturesApi.Trading.CancelOrdersAsync(new[]
                    {
                        new HyperLiquidCancelRequest(symbol, orderId.Value)
                    }, null, null, CancellationToken.None).ConfigureAwait(false);

                    if (!result.Success)
                    {
                        Message = result.Error?.Message ?? "Hyperliquid cancel failed.";
                        PublishOrder(CloneOrder(order, OrderState.Working));
                        return;
                    }
                }
                else
                {
                    // Used only when there is no exchange id. If both are missing, nothing is sent
                    // to the exchange.
                    string clientOrderId = GetClientOrderId(order);
                    if (string.IsNullOrWhiteSpace(clientOrderId))
                    {
                        Message = "Hyperliquid cancel requires an exchange order id or client order id.";
                        PublishOrder(CloneOrder(order, OrderState.Working));
                        return;
                    }

                    result = await _restClient.FuturesApi.Trading.CancelOrdersByClientOrderIdAsync(new[]
                    {
                        new HyperLiquidCancelByClientOrderIdRequest(symbol, clientOrderId)
                    }, null, null, CancellationToken.None).ConfigureAwait(false);

                    if (!result.Success)
                    {
                        Message = result.Error?.Message ?? "Hyperliquid cancel failed.";
                        PublishOrder(CloneOrder(order, OrderState.Working));
                        return;
                    }
                }

                // Cancelled is published only after the call succeeds. The account refresh that
                // follows reconciles positions and orders with the exchange.
                PublishOrder(CloneOrder(order, OrderState.Cancelled));
                await RefreshAccountState().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                LogController.Print("Hyperliquid cancel failed: " + ex.Message, true);
                // Any exception, including one thrown by the account refresh after Cancelled was
                // published, ends with the order republished as Working.
                PublishOrder(CloneOrder(order, OrderState.Working));
            }
        }

        /// <summary>
        /// Edits a working order in place on the exchange and gives it a new client order id.
        /// Prices and quantity are validated and normalized before anything is published, so a
        /// rejection at that stage publishes Working without a ChangeSubmitted first.
        /// </summary>
        public async Task ChangeOrder(IRequest request)
        {
            ChangeOrderRequest changeRequest = request as ChangeOrderRequest;
            if (changeRequest == null || changeRequest.Order == null)
            {
                Message = "Hyperliquid change received an invalid order request.";
                return;
            }

            string blockReason = GetTradingBlockReason();
            if (blockReason != null)
            {
                Message = blockReason;
                return;
            }

            Order order = CloneOrder(changeRequest.Order, OrderState.ChangeSubmitted);
            string symbol = NormalizeSymbol(order.Instrument?.Symbol);
            // Resolved outside the try block, so an exception here reaches the caller instead of
            // the catch below.
            double orderPrice = await ResolveExecutionPriceAsync(order, symbol).ConfigureAwait(false);
            decimal? triggerPrice = ResolveTriggerPrice(order);
            // Stop-type orders cannot be edited without a trigger price. The log line prints the
            // raw limit and stop prices with InvariantCulture so they read the same in any locale.
            if (RequiresTriggerPrice(order) && !triggerPrice.HasValue)
            {
                Message = "Hyperliquid stop order change requires a valid trigger price.";
                LogController.Print($"Hyperliquid order change rejected before submission for {symbol}: {Message} type={order.OrderType} limit={order.LimitPrice.ToString("0.########", CultureInfo.InvariantCulture)} stop={order.StopPrice.ToString("0.########", CultureInfo.InvariantCulture)}.", true);
                PublishOrder(CloneOrder(order, OrderState.Working));
                return;
            }
            // Applies the resolved prices before the quantity check, which uses the same
            // orderPrice. Quantity preparation can reject the order, for example for size rules,
            // and reports the reason in quantityMessage.
            ApplyNormalizedOrderPrices(order, orderPrice, triggerPrice);
            if (!TryPrepareOrderQuantity(order, symbol, orderPrice, out decimal normalizedQuantity, out string quantityMessage))
            {
                Message = quantityMessage;
                LogController.Print("Hyperliquid order change rejected before submission for " + symbol + ": " + Message, true);
                PublishOrder(CloneOrder(order, OrderState.Working));
                return;
            }
            // ChangeSubmitted is published only after all local validation has passed.
            PublishOrder(order);

            try
            {
                // Each edit gets a fresh client order id. It replaces the old id on the exchange
                // and in the local maps once the edit succeeds.
                string newClientOrderId = ToClientOrderId(Guid.NewGuid().ToString());
                long? orderId = GetOrderId(order);
                string clientOrderId = GetClientOrderId(order);
                // An order with neither id may not be acknowledged yet. One RefreshOpenOrders call
                // gives the ids a chance to arrive before the order is rejected.
                if (!orderId.HasValue && string.IsNullOrWhiteSpace(clientOrderId))
                {
                    await RefreshOpenOrders().ConfigureAwait(false);
                    orderId = GetOrderId(order);
                    clientOrderId = GetClientOrderId(order);
                }
                if (!orderId.HasValue && string.IsNullOrWhiteSpace(clientOrderId))
                {
                    Message = "Hyperliquid order change requires an accepted exchange order id or client order id. Wait for the bracket order to show as working, then drag it again.";
                    LogController.Print($"Hyperliquid order change rejected before submission for {symbol}: missing exchange id/client id. guid={order.Guid}, name={order.Name}, oco={order.Oco}, comment={order.Comment}.", true);
                    PublishOrder(CloneOrder(order, OrderState.Working));
                    return;
                }
                // Actions that close a position are sent as reduce-only.
                bool reduceOnly = IsReduceOnlyAction(order.OrderAction);

                // orderId and clientOrderId are both passed, and either may be null or empty; the
                // edit needs one of the two to locate the order.
                WebCallResult result = await _restClient.FuturesApi.Trading.EditOrderAsync(
                    symbol,
                    orderId,
                    clientOrderId,
                    ToHyperOrderSide(order.OrderAction),
                    ToHyperOrderType(order),
                    normalizedQuantity,
                    ToDecimalPrice(orderPrice),
                    ToTimeInForce(order.OrderType, order.TimeInForce),
                    reduceOnly,
                    newClientOrderId,
                    triggerPrice,
                    ToTpSlType(order.OrderType),
                    null,
                    null,
                    null,
                    CancellationToken.None).ConfigureAwait(false);

                if (!result.Success)
                {
                    Message = result.Error?.Message ?? "Hyperliquid order change failed.";
                    PublishOrder(CloneOrder(order, OrderState.Working));
                    return;
                }

                // Read before RealGuid and Sid are overwritten below, so it still gives the id
                // that the order was stored under.
                string previousClientOrderId = GetClientOrderId(order);
                if (!string.IsNullOrWhiteSpace(previousClientOrderId))
                {
                    _ordersByClientId.TryRemove(previousClientOrderId, out _);
                }

                // After a successful edit, RealGuid and Sid both carry the new client id. Any
                // later cancel or edit that uses the client id must use this value.
                order.RealGuid = newClientOrderId;
                order.Sid = newClientOrderId;
                // Keeps the exchange identifiers in step between this working copy and the
                // caller's request order.
                CopyExchangeOrderIdentifiers(order, changeRequest.Order);
                // Rebinds both lookup directions and the order cache to the new client id. The old
                // cache entry was removed above, so stale updates under the old id no longer
                // resolve to this order.
                _clientIdByGuid[order.Guid] = newClientOrderId;
                _guidByClientId[newClientOrderId] = order.Guid;
                _ordersByClientId[newClientOrderId] = (Order)order.Clone();

                // Only the pending states are promoted to Working. Any other state is published
                // unchanged.
                if (order.OrderState == OrderState.Submitted || order.OrderState == OrderState.ChangeSubmitted)
                {
                    order.OrderState = OrderState.Working;
                }
                PublishOrder(order);
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                LogController.Print("Hyperliquid order change failed: " + ex.Message, true);
                PublishOrder(CloneOrder(order, OrderState.Working));
            }
        }

        /// <summary>
        /// Builds a historical request from the series parameters. The instrument is remembered
        /// first so that later lookups by symbol can resolve it.
        /// </summary>
        public IRequest GetHistoricalDataRequest(DataSeriesParams dataSeriesParams, DateTime startDate, DateTime endDate)
        {
            if (dataSeriesParams == null)
            {
                throw new ArgumentNullException(nameof(dataSeriesParams));
            }

            if (dataSeriesParams.Instrument == null)
            {
                throw new ArgumentNullException(nameof(dataSeriesParams.Instrument));
            }

            RememberInstrument(dataSeriesParams.Instrument);
            var interval = GetInterval(dataSeriesParams.DataSeriesValue, dataSeriesParams.DataSeriesType);
            // The requested bar length comes from the shared history manager and is compared below
            // with the native duration of the chosen interval.
            var length = Managers.HistoricalDataManager.BarLength(dataSeriesParams);
            // BarLength is set only when the requested bar is longer than one native interval and
            // stays null otherwise. BarMonths is set only for multi-month series: a
            // DataSeriesValue of 3 mapped to KlineInterval.OneMonth gives BarMonths = 3, while a
            // value of 1 gives null.
            return new HyperliquidHistoricalDataRequest
            {
                Symbol = NormalizeSymbol(dataSeriesParams.Instrument.Symbol),
                Interval = interval,
                StartDate = startDate,
                EndDate = endDate,
                BarLength = length > GetIntervalDuration(interval) ? length : null,
                BarMonths = dataSeriesParams.DataSeriesValue > 1 && interval == KlineInterval.OneMonth ? dataSeriesParams.DataSeriesValue : null
            };
        }

        /// <summary>
        /// Builds the live subscription request. DataSeriesValue is clamped to at least 1, so a
        /// value of 0 or a negative value becomes 1.
        /// </summary>
        public IRequest GetLiveDataRequest(DataSeriesParams dataSeriesParams)
        {
            if (dataSeriesParams == null)
            {
                throw new ArgumentNullException(nameof(dataSeriesParams));
            }

            if (dataSeriesParams.Instrument == null)
            {
                throw new ArgumentNullException(nameof(dataSeriesParams.Instrument));
            }

            RememberInstrument(dataSeriesParams.Instrument);
            return new HyperliquidLiveDataRequest
            {
                Symbol = NormalizeSymbol(dataSeriesParams.Instrument.Symbol),
                Interval = GetInterval(dataSeriesParams.DataSeriesValue, dataSeriesParams.DataSeriesType),
                DataSeriesType = dataSeriesParams.DataSeriesType,
                DataSeriesValue = Math.Max(1, dataSeriesParams.DataSeriesValue)
            };
        }

        /// <summary>
        /// Adds one subscriber for the instrument's depth, makes sure the public book stream is
        /// feeding HandleStreamingMarketDepthBook, and seeds a REST snapshot when no live data has
        /// arrived yet.
        /// </summary>
        public async Task EnsureMarketDepthSubscriptionAsync(Instrument instrument, int depth, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (instrument == null)
            {
                throw new ArgumentNullException(nameof(instrument));
            }

            RememberInstrument(instrument);
            // DpId is preferred over Symbol when choosing the exchange symbol.
            string symbol = NormalizeSymbol(instrument.DpId ?? instrument.Symbol);
            if (string.IsNullOrWhiteSpace(symbol))
            {
                throw new ArgumentException("Instrument symbol is required for Hyperliquid market depth.", nameof(instrument));
            }

            string marketDepthKey = BuildMarketDepthKey(instrument);
            _marketDepthSymbolsByKey[marketDepthKey] = symbol;
            // The update is atomic. A new key starts at 1, an existing count of 2 becomes 3, and
            // Math.Max keeps a stored zero or negative count from producing less than 1.
            _marketDepthSubscriptionCounts.AddOrUpdate(marketDepthKey, 1, (_, count) => Math.Max(1, count + 1));

            // Runs on every call, after the count was raised. A failed subscription throws with
            // the last Message.
            if (!await SubscribeToOfficialBook(symbol, HandleStreamingMarketDepthBook).ConfigureAwait(false))
            {
                throw new InvalidOperationException(Message ?? "Hyperliquid book subscription failed for " + symbol + ".");
            }

            MarketDepthSnapshot currentSnapshot;
            // If streaming data already exists, no REST snapshot is needed.
            if (TryGetMarketDepthSnapshot(instrument, out currentSnapshot) && currentSnapshot?.HasMarketData == true)
            {
                return;
            }

            // A failed initial snapshot is only logged at debug level, because the stream fills
            // the book later. If cancellation was requested, the exception filter lets the
            // exception reach the caller.
            try
            {
                MarketDepthSnapshot initialSnapshot = await GetMarketDepthAsync(instrument, Math.Max(1, depth), cancellationToken).ConfigureAwait(false);
                if (initialSnapshot?.HasMarketData == true)
                {
                    PublishMarketDepthSnapshot(instrument, initialSnapshot);
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                LogController.PrintDebug("Hyperliquid initial market depth snapshot failed for " + symbol + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Removes one subscriber. Only the last release for a key detaches the streaming handler,
        /// and even then the socket subscription stays open until Disconnect.
        /// </summary>
        public void ReleaseMarketDepthSubscription(Instrument instrument, int depth = 1)
        {
            if (instrument == null)
            {
                return;
            }

            string marketDepthKey = BuildMarketDepthKey(instrument);
            int currentCount;
            if (!_marketDepthSubscriptionCounts.TryGetValue(marketDepthKey, out currentCount))
            {
                return;
            }

            // For two holders of the same key, the first release lowers the count from 2 to 1 and
            // changes nothing else. The next release finds 1 and takes the removal path.
            if (currentCount > 1)
            {
                _marketDepthSubscriptionCounts[marketDepthKey] = currentCount - 1;
                return;
            }

            _marketDepthSubscriptionCounts.TryRemove(marketDepthKey, out _);
            string symbol;
            // If the symbol mapping is already gone, the symbol is derived again the same way
            // EnsureMarketDepthSubscriptionAsync derives it.
            if (!_marketDepthSymbolsByKey.TryRemove(marketDepthKey, out symbol))
            {
                symbol = NormalizeSymbol(instrument.DpId ?? instrument.Symbol);
            }

            if (string.IsNullOrWhiteSpace(symbol))
            {
                return;
            }

            // Several keys can map to one symbol. The shared handler stays attached until no key
            // maps to the symbol, compared case-insensitively.
            if (_marketDepthSymbolsByKey.Values.Any(value => string.Equals(value, symbol, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // The handler list is a plain List stored in a concurrent dictionary, so it is locked
            // while being changed.
            List<EventHandler<HyperliquidL4BookMessage>> handlers;
            if (_officialBookHandlers.TryGetValue(symbol, out handlers))
            {
                lock (handlers)
                {
                    handlers.Remove(HandleStreamingMarketDepthBook);
                }
            }
        }

        /// <summary>
        /// Returns true only for a snapshot that has market data. The lookup tries the
        /// per-instrument key first and then the bare normalized symbol.
        /// </summary>
        public bool TryGetMarketDepthSnapshot(Instrument instrument, out MarketDepthSnapshot snapshot)
        {
            snapshot = null;
            if (instrument == null)
            {
                return false;
            }

            string marketDepthKey = BuildMarketDepthKey(instrument);
            if (_marketDepthSnapshots.TryGetValue(marketDepthKey, out snapshot) && snapshot?.HasMarketData == true)
            {
                return true;
            }

            // Falls back to a snapshot stored under the symbol itself when the key has none with
            // data.
            string symbol = NormalizeSymbol(instrument.DpId ?? instrument.Symbol);
            if (!string.IsNullOrWhiteSpace(symbol) && _marketDepthSnapshots.TryGetValue(symbol, out snapshot))
            {
                return snapshot?.HasMarketData == true;
            }

            return false;
        }

        /// <summary>
        /// Connects the premium L4 client, which exists only when a premium WebSocket URL was
        /// configured. Success or failure is reported through Message and the return value.
        /// </summary>
        public async Task<bool> ConnectPremiumMarketData()
        {
            if (_l4DataClient == null)
            {
                Message = "Hyperliquid L4 data requires a premium/broker WebSocket URL in the connection options.";
                return false;
            }

            try
            {
                await _l4DataClient.ConnectAsync().ConfigureAwait(false);
                Message = "Hyperliquid premium market data connected.";
                return true;
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Subscribes to the L4 book for a symbol and returns false with Message set on failure.
        /// </summary>
        public async Task<bool> SubscribeToL4Book(string symbol, EventHandler<HyperliquidL4BookMessage> handler)
        {
            symbol = NormalizeSymbol(symbol);
            if (string.IsNullOrWhiteSpace(symbol))
            {
                Message = "Hyperliquid market depth subscription requires a symbol.";
                return false;
            }

            // Without the premium client, the same handler is attached to the public book stream
            // instead.
            if (_l4DataClient == null)
            {
                return await SubscribeToOfficialBook(symbol, handler).ConfigureAwait(false);
            }

            // The handler is attached to the client-wide event, so it receives updates for every
            // symbol subscribed on that client. It is attached before subscribing, so updates that
            // arrive right after the call are not missed.
            if (handler != null)
            {
                _l4DataClient.L4BookUpdated += handler;
            }

            try
            {
                await _l4DataClient.SubscribeL4BookAsync(symbol).ConfigureAwait(false);
                Message = "Hyperliquid L4 book subscribed: " + NormalizeSymbol(symbol);
                return true;
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Exchange candles are subscribed only when bars need no trade aggregation. Trades are
        /// subscribed in both cases.
        /// </summary>
        private async Task SubscribeToLiveAsync(HyperliquidLiveDataRequest request, string key)
        {
            if (!request.RequiresTradeAggregation)
            {
                await SubscribeToLiveCandlesAsync(request, key).ConfigureAwait(false);
            }

            await SubscribeToLiveTradesAsync(request, key).ConfigureAwait(false);
        }

        private async Task SubscribeToLiveCandlesAsync(HyperliquidLiveDataRequest request, string key)
        {
            // One candle subscription per series key. A subscription is stored only on success, so
            // after a failed attempt a later call tries again.
            if (_liveSubscriptions.ContainsKey(key))
            {
                return;
            }

            try
            {
                // Each kline update is pushed through PublishLiveCandle with this series key.
                CallResult<UpdateSubscription> subscription = await _socketClient.FuturesApi.ExchangeData.SubscribeToKlineUpdatesAsync(request.Symbol, request.Interval, delegate(DataEvent<HyperLiquidKline> update)
                {
                    PublishLiveCandle(key, update.Data);
                }).ConfigureAwait(false);

                if (!subscription.Success)
                {
                    Message = subscription.Error?.Message ?? "Hyperliquid live candle subscription failed.";
                    LogController.Print("Hyperliquid live candle subscription failed for " + request.Symbol + ": " + Message, true);
                    return;
                }

                _liveSubscriptions[key] = subscription.Data;
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                LogController.Print("Hyperliquid live candle subscription failed for " + request.Symbol + ": " + ex.Message, true);
            }
        }

        private async Task SubscribeToLiveTradesAsync(HyperliquidLiveDataRequest request, string key)
        {
            // Trade streams are keyed by the trade key rather than the series key, so requests
            // that yield the same trade key share one stream.
            string tradeKey = GetLiveTradeKey(request);
            if (_liveTradeSubscriptions.ContainsKey(tradeKey))
            {
                return;
            }

            try
            {
                CallResult<UpdateSubscription> subscription = await _socketClient.FuturesApi.ExchangeData.SubscribeToTradeUpdatesAsync(request.Symbol, delegate(DataEvent<HyperLiquidTrade[]> update)
                {
                    PublishLiveTrades(tradeKey, update.Data);
                }).ConfigureAwait(false);

                if (!subscription.Success)
                {
                    Message = subscription.Error?.Message ?? "Hyperliquid live trade subscription failed.";
                    LogController.Print("Hyperliquid live trade subscription failed for " + request.Symbol + ": " + Message, true);
                    return;
                }

                // Stored only on success, as with candles, so a failed subscription is retried on
                // the next call.
                _liveTradeSubscriptions[tradeKey] = subscription.Data;
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                LogController.Print("Hyperliquid live trade subscription failed for " + request.Symbol + ": " + ex.Message, true);
            }
        }

        /// <summary>
        /// Converts one exchange kline and fans it out to the callbacks for the series.
        /// </summary>
        private void PublishLiveCandle(string key, HyperLiquidKline kline)
        {
            if (kline == null)
            {
                return;
            }

            Candle candle = MapLiveKlineCandle(kline);
            // When the kline carries no symbol, the symbol is taken from the series key.
            string candleSymbol = string.IsNullOrWhiteSpace(kline.Symbol) ? GetLiveTradeKey(key) : NormalizeSymbol(kline.Symbol);
            PublishLiveCandles(key, candleSymbol, new[] { candle });
        }

        /// <summary>
        /// Calls each registered callback for the key with the non-null candles. Nothing is called
        /// when the key has no callbacks or every candle is null.
        /// </summary>
        private void PublishLiveCandles(string key, string symbol, IEnumerable<ICandle> candles)
        {
            List<Action<string, IEnumerable<ICandle>>> callbacks;
            if (candles == null || !_liveCallbacks.TryGetValue(key, out callbacks))
            {
                return;
            }

            ICandle[] values = candles.Where(x => x != null).ToArray();
            if (values.Length == 0)
            {
                return;
            }

            Action<string, IEnumerable<ICandle>>[] snapshot;
            // The callback list is copied under the lock and invoked outside it. A callback can
            // then change the list, and slow callbacks do not hold the lock.
            lock (callbacks)
            {
                snapshot = callbacks.ToArray();
            }

            foreach (Action<string, IEnumerable<ICandle>> callback in snapshot)
            {
                callback(symbol, values);
            }
        }

        /// <summary>
        /// IsClosed is judged by the local UTC clock: a bar closing at 12:00:59 and mapped at
        /// 12:00:30 is still open, and the same bar mapped at 12:01:00 is closed. Volume is marked
        /// as aggregate.
        /// </summary>
        private static Candle MapLiveKlineCandle(HyperLiquidKline kline)
        {
            // Exchange times are forced to UTC, the zone of the history and the store.
            DateTime openUtc = EnsureUtc(kline.OpenTime);
            DateTime closeUtc = EnsureUtc(kline.CloseTime);
            return new Candle
            {
                t = openUtc,
                ct = closeUtc,
                O = ToDouble(kline.OpenPrice),
                H = ToDouble(kline.HighPrice),
                L = ToDouble(kline.LowPrice),
                C = ToDouble(kline.ClosePrice),
                V = ToDouble(kline.Volume),
                TradeCount = kline.TradeCount,
                IsClosed = closeUtc <= DateTime.UtcNow,
                IsAggVolume = true
            };
        }

        /// <summary>
        /// Closes every subscription handle before its dictionary is cleared, because a handle
        /// dropped from the dictionary could no longer be closed.
        /// </summary>
        public async Task Disconnect()
        {
            foreach (UpdateSubscription subscription in _liveSubscriptions.Values)
            {
                await subscription.CloseAsync().ConfigureAwait(false);
            }

            foreach (UpdateSubscription subscription in _liveTradeSubscriptions.Values)
            {
                await subscription.CloseAsync().ConfigureAwait(false);
            }

            foreach (UpdateSubscription subscription in _officialBookSubscriptions.Values)
            {
                await subscription.CloseAsync().ConfigureAwait(false);
            }

            // Nulled after disposal, so a repeated Disconnect skips it.
            if (_accountWebSocketClient != null)
            {
                await _accountWebSocketClient.DisposeAsync().ConfigureAwait(false);
                _accountWebSocketClient = null;
            }

            foreach (UpdateSubscription subscription in _accountSubscriptions.Values)
            {
                await subscription.CloseAsync().ConfigureAwait(false);
            }

            // The null-conditional calls let Disconnect run when no account subscription was ever
            // started.
            _accountSubscriptionCts?.Cancel();
            _accountSubscriptionCts?.Dispose();
            _accountSubscriptionCts = null;

            // After this clearing, a ReleaseMarketDepthSubscription call finds no count and
            // returns, and any depth consumer must call EnsureMarketDepthSubscriptionAsync again.
            _accountSubscriptions.Clear();

            _liveSubscriptions.Clear();
            _liveTradeSubscriptions.Clear();
            _liveCallbacks.Clear();
            _officialBookSubscriptions.Clear();
            _officialBookHandlers.Clear();
            _marketDepthSnapshots.Clear();
            _marketDepthSubscriptionCounts.Clear();
            _marketDepthSymbolsByKey.Clear();

            // Nulled after disposal, so ConnectPremiumMarketData then reports that the premium URL
            // is missing, and SubscribeToL4Book falls back to the public book.
            if (_l4DataClient != null)
            {
                await _l4DataClient.DisposeAsync().ConfigureAwait(false);
                _l4DataClient = null;
            }
        }

        public void Dispose()
        {
            // Blocks on the async disconnect; its awaits do not resume on the caller's
            // synchronization context, so calling this on the WPF UI thread does not deadlock.
            Disconnect().Wait();
            // The REST and socket clients are disposed only after Disconnect has closed the
            // subscriptions created through the socket client.
            _restClient?.Dispose();
            _socketClient?.Dispose();
        }
    }
}
