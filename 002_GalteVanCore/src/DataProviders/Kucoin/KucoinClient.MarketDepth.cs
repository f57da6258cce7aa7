/*
 * Converts platform orders, instruments and data-series settings into KuCoin request fields, and
 * keeps KuCoin market depth available through streams and REST. Order helpers choose the order id,
 * order type, stop fields, remark, time in force and a symbol rewritten for spot or futures. Every
 * depth entry point turns an instrument into a market/symbol key.
 * EnsureMarketDepthSubscriptionAsync takes a lease on that key and opens depth, ticker and, for
 * futures only, mark-price WebSockets under a per-key semaphore. Their callbacks merge ticker
 * quotes into snapshots and publish them through CacheAndPublishMarketDepth, which
 * GetMarketDepthAsync and TryGetMarketDepthSnapshot read back, with REST as the fallback. Ticker
 * quotes share the per-key lock objects used for snapshots, and streams are closed once a release
 * leaves the key without an active lease.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.Kucoin.Websockets;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Kucoin
{
    public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IMarketDepthProvider, IOrderRoutingCapabilities, IClientOrderReconciliationProvider, IDisposable
    {
        /// <summary>
        /// Only stop-limit and stop-market orders get stop fields; every other type leaves the
        /// request untouched. Futures requests always get the "TP" stop price type and a direction
        /// taken from the order action. Spot requests get "loss" for actions that
        /// IsReduceOnlyAction accepts and "entry" for all others.
        /// </summary>
        private static void ConfigureStopOrder(CreateOrderRequest orderRequest, Order order)
        {
            if (order.OrderType != OrderType.StopLimit && order.OrderType != OrderType.StopMarket)
            {
                return;
            }

            orderRequest.StopPrice = order.StopPrice;

            if (orderRequest.Type == KucoinMarketType.Futures)
            {
                orderRequest.StopPriceType = "TP";
                orderRequest.Stop = ResolveFuturesStopDirection(order.OrderAction);
                return;
            }

            orderRequest.Stop = IsReduceOnlyAction(order.OrderAction) ? "loss" : "entry";
        }

        /// <summary>
        /// Builds a remark of at most 20 characters from ASCII letters, digits, '_' and '-'. Each
        /// whitespace character becomes '_' and every other character is dropped. A null, blank or
        /// fully stripped value falls back to "GalteVan". For example, "  My order #1 " is trimmed,
        /// the spaces become underscores and '#' is dropped, giving "My_order_1".
        /// </summary>
        private static string SanitizeRemark(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "GalteVan";
            }

            var buffer = new StringBuilder(value.Length);
            var trimmed = value.Trim();
            for (var i = 0; i < trimmed.Length; i++)
            {
                var current = trimmed[i];
                if ((current >= 'A' && current <= 'Z') ||
                    (current >= 'a' && current <= 'z') ||
                    (current >= '0' && current <= '9') ||
                    current == '_' ||
                    current == '-')
                {
                    buffer.Append(current);
                    continue;
                }

                if (char.IsWhiteSpace(current))
                {
                    buffer.Append('_');
                }
            }

            // The trim has to run after the loop, because dropped characters can leave converted
            // whitespace at an edge: "#  x" becomes "__x" in the buffer and then "x".
            var sanitized = buffer.ToString().Trim('_', '-');
            if (string.IsNullOrWhiteSpace(sanitized))
            {
                return "GalteVan";
            }

            // Longer results are cut to their first 20 characters.
            return sanitized.Length <= 20 ? sanitized : sanitized.Substring(0, 20);
        }

        /// <summary>
        /// Matches "IOC" and "FOK" without regard to case. Anything else, including null or an
        /// empty string, falls through to GTC.
        /// </summary>
        private static KucoinTimeInForce NativeTimeInForceToKucoin(string timeInForce)
        {
            if (string.Equals(timeInForce, "IOC", StringComparison.OrdinalIgnoreCase))
            {
                return KucoinTimeInForce.IOC;
            }

            if (string.Equals(timeInForce, "FOK", StringComparison.OrdinalIgnoreCase))
            {
                return KucoinTimeInForce.FOK;
            }

            return KucoinTimeInForce.GTC;
        }

        /// <summary>
        /// Builds the request for amending an existing KuCoin order and throws if no id can be
        /// found. The increment from ResolveKucoinQuantityIncrement is used unless the instrument
        /// catalog holds a positive increment for the resolved symbol. Price and size are written
        /// with the invariant culture, so the decimal separator is always '.'. NewPrice stays null
        /// for order types that GetModifyPrice gives no price.
        /// </summary>
        private ModifyOrderRequest CreateKucoinModifyOrderRequest(Order order)
        {
            var orderId = GetKucoinOrderId(order);
            if (string.IsNullOrWhiteSpace(orderId))
            {
                throw new InvalidOperationException("KuCoin order id is missing.");
            }

            var marketType = GetOrderMarketType(order);
            var providerSymbol = ResolveProviderSymbol(order.Instrument, marketType);
            var quantityIncrement = ResolveKucoinQuantityIncrement(order.Instrument);
            // A catalog increment of zero or less is ignored, so the fallback value remains in
            // use.
            if (_instrumentCatalog.TryGet(marketType, providerSymbol, out var metadata) && metadata.QuantityIncrement > 0m)
            {
                quantityIncrement = (double)metadata.QuantityIncrement;
            }

            // Futures sizes are converted to contracts using the increment. Spot sizes are rounded
            // down to the increment, as the submit preflight sent them.
            var request = new ModifyOrderRequest
            {
                Symbol = providerSymbol,
                OrderId = orderId,
                NewPrice = GetModifyPrice(order)?.ToString(CultureInfo.InvariantCulture),
                NewSize = marketType == KucoinMarketType.Futures
                    ? ResolveFuturesContractSize(order.Quantity, providerSymbol, quantityIncrement).ToString(CultureInfo.InvariantCulture)
                    : (quantityIncrement > 0 ? NormalizeQuantityIncrement(order.Quantity, quantityIncrement) : order.Quantity).ToString(CultureInfo.InvariantCulture)
            };

            return request;
        }

        /// <summary>
        /// Limit and stop-limit orders amend their limit price, and stop-market orders amend their
        /// stop price. Every other type returns null, which means no new price is sent.
        /// </summary>
        private static double? GetModifyPrice(Order order)
        {
            if (order.OrderType is OrderType.Limit or OrderType.StopLimit)
            {
                return order.LimitPrice;
            }

            return order.OrderType == OrderType.StopMarket ? order.StopPrice : null;
        }

        /// <summary>
        /// The order id is looked up in a fixed order: RealGuid, then Sid, then RealId if it is
        /// positive. Null is returned when none of them is set, and CreateKucoinModifyOrderRequest
        /// turns that into an InvalidOperationException.
        /// </summary>
        private static string GetKucoinOrderId(Order order)
        {
            if (!string.IsNullOrWhiteSpace(order.RealGuid))
            {
                return order.RealGuid;
            }

            if (!string.IsNullOrWhiteSpace(order.Sid))
            {
                return order.Sid;
            }

            return order.RealId <= 0
                ? null
                : order.RealId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Stop orders map to the plain order type they become once triggered: stop-limit to Limit
        /// and stop-market to Market. Their trigger is carried separately by ConfigureStopOrder.
        /// Any unlisted type is sent as Market.
        /// </summary>
        private static KucoinOrderType ToKucoinOrderType(OrderType orderType)
        {
            return orderType switch
            {
                OrderType.Limit => KucoinOrderType.Limit,
                OrderType.StopLimit => KucoinOrderType.Limit,
                OrderType.StopMarket => KucoinOrderType.Market,
                _ => KucoinOrderType.Market
            };
        }

        private static KucoinMarketType GetOrderMarketType(Order order)
        {
            return GetMarketType(order.Instrument);
        }

        /// <summary>
        /// A blank preferred symbol is returned as it is, so callers can reject it. Otherwise the
        /// symbol is normalised by the spot or futures rules.
        /// </summary>
        private static string ResolveProviderSymbol(Instrument instrument, KucoinMarketType marketType)
        {
            var baseSymbol = ResolvePreferredProviderSymbol(instrument, marketType);
            if (string.IsNullOrWhiteSpace(baseSymbol))
            {
                return baseSymbol;
            }

            return marketType == KucoinMarketType.Futures
                ? ResolveFuturesProviderSymbol(baseSymbol)
                : ResolveSpotProviderSymbol(baseSymbol);
        }

        /// <summary>
        /// Candidates are DpId, LocalSymbol and Symbol in that order, trimmed, with blank ones
        /// skipped. For spot, the first candidate containing a hyphen wins. For example, DpId
        /// "BTCUSDT" with LocalSymbol "BTC-USDT" gives "BTC-USDT" for spot but "BTCUSDT" for
        /// futures.
        /// </summary>
        private static string ResolvePreferredProviderSymbol(Instrument instrument, KucoinMarketType marketType)
        {
            if (instrument == null)
            {
                return null;
            }

            var candidates = new[]
            {
                instrument.DpId,
                instrument.LocalSymbol,
                instrument.Symbol
            }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToList();

            if (marketType == KucoinMarketType.Spot)
            {
                var spotCandidate = candidates.FirstOrDefault(value => value.Contains("-", StringComparison.Ordinal));
                if (!string.IsNullOrWhiteSpace(spotCandidate))
                {
                    return spotCandidate;
                }
            }

            return candidates.FirstOrDefault();
        }

        /// <summary>
        /// A symbol that already contains a hyphen is only upper-cased. Any other symbol is
        /// compacted by removing '/', '_' and '-' and upper-casing it. It is then split before the
        /// first entry of SpotQuoteSuffixes it ends with, so the order of that list decides which
        /// suffix wins. If no suffix matches, the compact form is returned. For example, if the
        /// list holds "USDT", "eth/usdt" becomes "ETHUSDT" and then "ETH-USDT".
        /// </summary>
        private static string ResolveSpotProviderSymbol(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return symbol;
            }

            var trimmed = symbol.Trim();
            var compact = trimmed
                .Replace("/", string.Empty)
                .Replace("_", string.Empty)
                .Replace("-", string.Empty)
                .ToUpperInvariant();

            if (trimmed.Contains("-", StringComparison.Ordinal))
            {
                return trimmed.ToUpperInvariant();
            }

            foreach (var suffix in SpotQuoteSuffixes)
            {
                // The length check keeps a symbol that is only a quote suffix from turning into a
                // string that starts with a hyphen.
                if (compact.Length > suffix.Length && compact.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    return compact[..^suffix.Length] + "-" + suffix;
                }
            }

            return compact;
        }

        /// <summary>
        /// Hyphens are removed and the symbol is upper-cased. A symbol that already starts with XBT
        /// is returned in that compact form. The listed BTC spellings, with or without a trailing
        /// M, map to their XBT…M forms, so "btc-usdt" becomes "BTCUSDT" and then "XBTUSDTM". Any
        /// other symbol is returned trimmed as given, not in its compact form.
        /// </summary>
        private static string ResolveFuturesProviderSymbol(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return symbol;
            }

            var compact = symbol
                .Trim()
                .Replace("-", string.Empty)
                .ToUpperInvariant();

            if (compact.StartsWith("XBT", StringComparison.OrdinalIgnoreCase))
            {
                return compact;
            }

            return compact switch
            {
                "BTCUSDT" => "XBTUSDTM",
                "BTCUSDTM" => "XBTUSDTM",
                "BTCUSDC" => "XBTUSDCM",
                "BTCUSDCM" => "XBTUSDCM",
                "BTCUSD" => "XBTUSDM",
                "BTCUSDM" => "XBTUSDM",
                _ => symbol.Trim()
            };
        }

        /// <summary>
        /// Granularity and spot interval come from the same mapping the live request uses.
        /// BarLength is set only when the requested bar is longer than one kline, so the klines
        /// have to be combined. For example, a 4-hour series gets a 4-hour BarLength when
        /// GetKucoinLiveInterval returns 60 minutes. Monthly series with a 43200-minute granularity
        /// are marked as calendar months. BarMonths is filled for monthly series that use a shorter
        /// granularity or span more than one month. Unlike the live request, a blank symbol is not
        /// rejected here.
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

            var marketType = GetMarketType(dataSeriesParams.Instrument);

            var (granularityMinutes, spotInterval) = GetKucoinLiveInterval(
                dataSeriesParams.DataSeriesValue,
                dataSeriesParams.DataSeriesType,
                marketType);

            var symbol = ResolveProviderSymbol(dataSeriesParams.Instrument, marketType);
            var length = Managers.HistoricalDataManager.BarLength(dataSeriesParams);

            return new KucoinHistoricalDataRequest
            {
                Symbol = symbol,
                MarketType = marketType,
                GranularityMinutes = granularityMinutes,
                SpotInterval = spotInterval,
                StartDate = startDate,
                EndDate = endDate,
                IsCalendarMonth = dataSeriesParams.DataSeriesType == DataSeriesType.Month && granularityMinutes == 43200,
                BarLength = length > TimeSpan.FromMinutes(granularityMinutes) ? length : null,
                BarMonths = dataSeriesParams.DataSeriesType == DataSeriesType.Month && (granularityMinutes < 43200 || dataSeriesParams.DataSeriesValue > 1) ? Managers.HistoricalDataManager.BarMonths(dataSeriesParams) : null
            };
        }

        /// <summary>
        /// Resolves the market, interval and symbol the same way as the history request, but throws
        /// when no symbol can be resolved.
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

            var marketType = GetMarketType(dataSeriesParams.Instrument);

            var (granularityMinutes, spotInterval) = GetKucoinLiveInterval(
                dataSeriesParams.DataSeriesValue,
                dataSeriesParams.DataSeriesType,
                marketType);

            var symbol = ResolveProviderSymbol(dataSeriesParams.Instrument, marketType);

            if (string.IsNullOrWhiteSpace(symbol))
            {
                throw new ArgumentException("Instrument symbol is required for KuCoin live data.", nameof(dataSeriesParams));
            }

            return new KucoinLiveDataRequest
            {
                Symbol = symbol,
                MarketType = marketType,
                GranularityMinutes = granularityMinutes,
                SpotInterval = spotInterval,
                // The target is the streamed granularity (a spot month's days too), as the history
                // is made of the streamed klines, which the chart then builds into its bar as it
                // does the history's; only a month streamed as months keeps its calendar buckets.
                TargetGranularityMinutes = granularityMinutes,
                TargetIsCalendarMonth = dataSeriesParams.DataSeriesType == DataSeriesType.Month && granularityMinutes == 43200,
            };
        }

        /// <summary>
        /// Depth is clamped to the range 1..50, so 0 becomes 1 and 200 becomes 50. A cached
        /// snapshot is served only if it is fresh, has depth, is not ticker-only and is not
        /// shallower than the requested depth. It is then merged with the current ticker quote and
        /// trimmed. In all other cases the REST level-2 endpoint is called, and the result is
        /// cached and published.
        /// </summary>
        public async Task<MarketDepthSnapshot> GetMarketDepthAsync(
            Instrument instrument,
            int depth,
            CancellationToken cancellationToken = default)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException(nameof(instrument));
            }

            var marketType = GetMarketType(instrument);
            var symbol = ResolveProviderSymbol(instrument, marketType);
            if (string.IsNullOrWhiteSpace(symbol))
            {
                throw new ArgumentException("Instrument symbol is required for KuCoin market depth.", nameof(instrument));
            }

            var key = GetMarketDepthKey(marketType, symbol);
            var safeDepth = Math.Clamp(depth, 1, 50);
            if (TryGetFreshMarketDepthSnapshot(key, DateTime.UtcNow, out var cached, out var recoveryExpected) &&
                cached?.HasDepth == true &&
                !IsTickerOnlySnapshot(cached) &&
                !IsShallowDepthSnapshot(cached, safeDepth))
            {
                return TrimDepthSnapshot(ApplyTickerQuote(cached, GetTickerQuote(key), safeDepth), safeDepth);
            }

            // The recovery worker starts only while a lease exists for the key, so a one-off query
            // for an instrument nobody subscribed to starts no background work.
            if (recoveryExpected && _marketDepthLeases.TryGet(key, out _))
            {
                EnsureMarketDepthRecoveryWorker(marketType, symbol);
            }

            var url = marketType == KucoinMarketType.Futures
                ? _futuresBaseUrl + "/api/v1/level2/depth100?symbol=" + Uri.EscapeDataString(symbol)
                : _spotBaseUrl + "/api/v1/market/orderbook/level2_100?symbol=" + Uri.EscapeDataString(symbol);

            // The REST fetch happens even when the recovery worker has just been started, so this
            // call still returns data.
            var root = await GetJson(url, cancellationToken).ConfigureAwait(false);
            var data = root["data"] as JObject;
            var receivedAt = DateTime.UtcNow;
            // The provider time is read from the first field present among "ts", "timestamp" and
            // "time". ReceivedAt uses that time when it resolves, and the local receive time when
            // it does not.
            var providerTimestamp = data?["ts"] ?? data?["timestamp"] ?? data?["time"];
            var providerTimestampUtc = KucoinMarketDepthRecoveryPolicy.ResolveProviderTimestamp(ToLong(providerTimestamp));
            // "sequenceEnd" is preferred over "sequence", and a value of zero or less is stored as
            // null.
            var sequence = data?["sequenceEnd"] ?? data?["sequence"];
            var snapshot = new MarketDepthSnapshot
            {
                Symbol = symbol,
                Provider = "KuCoin REST",
                ReceivedAt = providerTimestampUtc == default ? receivedAt : providerTimestampUtc,
                ReceivedAtUtc = receivedAt,
                ProviderTimestampUtc = providerTimestampUtc,
                ProviderSequence = ToLong(sequence) > 0 ? ToLong(sequence) : null,
                ProviderSequenceScope = "KuCoinDepth",
                Bids = ParseDepthLevels(data?["bids"], safeDepth),
                Asks = ParseDepthLevels(data?["asks"], safeDepth)
            };

            if (snapshot.HasDepth)
            {
                CacheAndPublishMarketDepth(marketType, symbol, key, snapshot);
                // The snapshot is read back from the cache so the caller sees the merged,
                // published state. If the cache holds nothing fresh, the raw REST snapshot is
                // returned without a ticker merge.
                if (TryGetFreshMarketDepthSnapshot(key, DateTime.UtcNow, out var fresh, out _))
                {
                    return TrimDepthSnapshot(ApplyTickerQuote(fresh, GetTickerQuote(key), safeDepth), safeDepth);
                }
            }

            return snapshot;
        }

        /// <summary>
        /// The lease is taken before any socket is opened, and the streams are sized from the
        /// lease's requested depth. A streaming failure is logged and starts the recovery worker,
        /// but the method still tries to seed a snapshot before it rethrows the failure wrapped in
        /// an InvalidOperationException. Cancellation is always rethrown as it is.
        /// </summary>
        public async Task EnsureMarketDepthSubscriptionAsync(Instrument instrument, int depth, CancellationToken cancellationToken = default)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException(nameof(instrument));
            }

            var marketType = GetMarketType(instrument);
            var symbol = ResolveProviderSymbol(instrument, marketType);
            if (string.IsNullOrWhiteSpace(symbol))
            {
                throw new ArgumentException("Instrument symbol is required for KuCoin market depth.", nameof(instrument));
            }

            var key = GetMarketDepthKey(marketType, symbol);
            var lease = _marketDepthLeases.Acquire(key, depth);
            Exception streamingError = null;
            try
            {
                await EnsureMarketDepthSubscriptionsAsync(
                        marketType,
                        symbol,
                        lease.RequestedDepth,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                streamingError = ex;
                LogController.PrintDebug($"[KUCOIN] WebSocket depth subscription unavailable for {symbol}: {ex.Message}");
                EnsureMarketDepthRecoveryWorker(marketType, symbol);
            }

            // If a fresh snapshot with depth already exists, the REST seed is skipped. A streaming
            // failure is still reported, so the caller learns that live updates are not flowing
            // even though cached data exists.
            if (TryGetFreshMarketDepthSnapshot(key, DateTime.UtcNow, out var snapshot, out var recoveryExpected) &&
                snapshot?.HasDepth == true)
            {
                if (streamingError != null)
                {
                    throw new InvalidOperationException($"KuCoin streaming depth is unavailable for {symbol}.", streamingError);
                }

                return;
            }

            if (recoveryExpected)
            {
                EnsureMarketDepthRecoveryWorker(marketType, symbol);
            }

            // A failed REST seed is only logged. The streaming error, if there was one, is the
            // only failure this method raises.
            try
            {
                await GetMarketDepthAsync(instrument, lease.RequestedDepth, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogController.PrintDebug($"[KUCOIN] Initial depth snapshot unavailable for {symbol}: {ex.Message}");
            }

            if (streamingError != null)
            {
                throw new InvalidOperationException($"KuCoin streaming depth is unavailable for {symbol}.", streamingError);
            }
        }

        /// <summary>
        /// Only the lease on the key is released, whatever depth is passed. The streams are closed
        /// only when Release reports no active lease left, so other holders keep them open.
        /// </summary>
        public void ReleaseMarketDepthSubscription(Instrument instrument, int depth = 1)
        {
            if (instrument == null)
            {
                return;
            }

            var marketType = GetMarketType(instrument);
            var symbol = ResolveProviderSymbol(instrument, marketType);
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return;
            }

            var key = GetMarketDepthKey(marketType, symbol);
            var remaining = _marketDepthLeases.Release(key);
            if (remaining.IsActive)
            {
                return;
            }

            CloseMarketDepthSubscription(key);
        }

        /// <summary>
        /// Returns true only when a fresh snapshot is cached. While the key is leased, a stale or
        /// missing snapshot that the policy expects to recover starts the recovery worker.
        /// </summary>
        public bool TryGetMarketDepthSnapshot(
            Instrument instrument,
            out MarketDepthSnapshot snapshot)
        {
            snapshot = null;
            if (instrument == null)
            {
                return false;
            }

            var marketType = GetMarketType(instrument);
            var symbol = ResolveProviderSymbol(instrument, marketType);
            var key = GetMarketDepthKey(marketType, symbol);
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return false;
            }

            var fresh = TryGetFreshMarketDepthSnapshot(key, DateTime.UtcNow, out snapshot, out var recoveryExpected);
            if (!fresh && recoveryExpected && _marketDepthLeases.TryGet(key, out _))
            {
                EnsureMarketDepthRecoveryWorker(marketType, symbol);
            }

            return fresh;
        }

        /// <summary>
        /// Lease presence is checked before the per-key semaphore is taken and again after, because
        /// a release can happen while this call waits. The semaphore makes concurrent callers for
        /// one key run one after another, so each stream is opened at most once. With
        /// forceReconnect set, all three sockets are closed and their recorded depth and cached
        /// ticker and reference quotes are dropped before reconnecting.
        /// </summary>
        private async Task EnsureMarketDepthSubscriptionsAsync(
            KucoinMarketType marketType,
            string symbol,
            int depth,
            CancellationToken cancellationToken,
            bool forceReconnect = false)
        {
            var key = GetMarketDepthKey(marketType, symbol);
            if (!_marketDepthLeases.TryGet(key, out _))
            {
                return;
            }

            var subscriptionLock = _marketDepthSubscriptionLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            await subscriptionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!_marketDepthLeases.TryGet(key, out var lease))
                {
                    return;
                }

                // The depth used is the larger of the clamped argument and the lease's depth. For
                // example, an argument of 3 with a lease depth of 10 gives 10, which needs the
                // 50-level stream.
                var requestedDepth = Math.Max(Math.Clamp(depth, 1, 50), lease.RequestedDepth);
                var webSocketDepth = ResolveWebSocketDepth(requestedDepth);

                if (forceReconnect)
                {
                    if (_marketDepthWebSockets.TryRemove(key, out var staleDepthId))
                    {
                        _webSocketClient.CloseWebSocketInstance(staleDepthId, false);
                    }

                    if (_tickerWebSockets.TryRemove(key, out var staleTickerId))
                    {
                        _webSocketClient.CloseWebSocketInstance(staleTickerId, false);
                    }

                    if (_instrumentWebSockets.TryRemove(key, out var staleInstrumentId))
                    {
                        _webSocketClient.CloseWebSocketInstance(staleInstrumentId, false);
                    }

                    _marketDepthSocketDepths.TryRemove(key, out _);
                    _tickerQuotes.TryRemove(key, out _);
                    _referencePriceQuotes.TryRemove(key, out _);
                    LogController.PrintDebug($"[KUCOIN] Recycling stale market-depth streams for {symbol}.");
                }

                // Prune instances that are no longer alive.
                if (_marketDepthWebSockets.TryGetValue(key, out var existingDepth) && !_webSocketClient.IsAlive(existingDepth))
                {
                    _marketDepthWebSockets.TryRemove(key, out _);
                    _marketDepthSocketDepths.TryRemove(key, out _);
                }

                if (_tickerWebSockets.TryGetValue(key, out var existingTicker) && !_webSocketClient.IsAlive(existingTicker))
                {
                    _tickerWebSockets.TryRemove(key, out _);
                }

                if (_instrumentWebSockets.TryGetValue(key, out var existingInstrument) && !_webSocketClient.IsAlive(existingInstrument))
                {
                    _instrumentWebSockets.TryRemove(key, out _);
                }

                // Reopen the depth stream when the live one was opened at fewer
                // levels than this caller now needs.
                if (_marketDepthWebSockets.TryGetValue(key, out existingDepth) &&
                    (!_marketDepthSocketDepths.TryGetValue(key, out var currentSocketDepth) ||
                     currentSocketDepth < webSocketDepth))
                {
                    // A socket with no recorded depth is treated as too shallow and is replaced as
                    // well. The map entries are removed first, so the ContainsKey check below
                    // opens a new stream.
                    _marketDepthWebSockets.TryRemove(key, out _);
                    _marketDepthSocketDepths.TryRemove(key, out _);
                    _webSocketClient.CloseWebSocketInstance(existingDepth, false);
                }

                // Each depth frame is dropped once the lease is gone. Otherwise the ticker quote
                // is merged in. If the merged frame is shallower than the leased depth while a
                // fresh, deeper, non-ticker snapshot is cached, the cached book is republished
                // with the quote instead, so a short frame never replaces a deeper book.
                if (!_marketDepthWebSockets.ContainsKey(key))
                {
                    var depthWebSocketId = await _webSocketClient.ConnectToDepthWebSocket(
                            marketType,
                            symbol,
                            webSocketDepth,
                            (_, snapshot) =>
                            {
                                if (!_marketDepthLeases.TryGet(key, out var changedLease))
                                {
                                    return;
                                }

                                var accepted = changedLease.RequestedDepth;
                                var quote = GetTickerQuote(key);
                                var merged = ApplyTickerQuote(snapshot, quote, accepted);
                                if (IsShallowDepthSnapshot(merged, accepted) &&
                                    TryGetFreshMarketDepthSnapshot(key, DateTime.UtcNow, out var cached, out var _) &&
                                    cached?.HasDepth == true &&
                                    !IsTickerOnlySnapshot(cached) &&
                                    !IsShallowDepthSnapshot(cached, accepted))
                                {
                                    merged = ApplyTickerQuote(cached, quote, accepted);
                                }

                                CacheAndPublishMarketDepth(marketType, symbol, key, merged);
                            })
                        .ConfigureAwait(false);
                    // The lease is checked again after the await. If it was released during the
                    // connect, the new socket is closed and the method returns without opening the
                    // ticker or mark-price streams.
                    if (_marketDepthLeases.TryGet(key, out _))
                    {
                        _marketDepthWebSockets[key] = depthWebSocketId;
                        _marketDepthSocketDepths[key] = webSocketDepth;
                        LogController.PrintDebug($"[KUCOIN] Depth WebSocket active for {symbol} ({webSocketDepth} levels)");
                    }
                    else
                    {
                        _webSocketClient.CloseWebSocketInstance(depthWebSocketId, false);
                        return;
                    }
                }

                // Ticker frames reach the snapshot only when the quote cache accepts them. With a
                // fresh snapshot, the quote is merged into it. Without one, a ticker-only snapshot
                // is published, which GetMarketDepthAsync refuses to serve and replaces through
                // REST.
                if (!_tickerWebSockets.ContainsKey(key))
                {
                    var tickerWebSocketId = await _webSocketClient.ConnectToTickerWebSocket(
                            marketType,
                            symbol,
                            (callbackSymbol, quote) =>
                            {
                                if (!_marketDepthLeases.TryGet(key, out var changedLease))
                                {
                                    return;
                                }

                                // Quotes rejected by the cache are ignored.
                                if (!TryCacheTickerQuote(key, quote, DateTime.UtcNow))
                                {
                                    return;
                                }

                                // Ticker (BBO) updates refresh top-of-book between full depth frames.
                                if (TryGetFreshMarketDepthSnapshot(key, DateTime.UtcNow, out var existing, out var tickerRecoveryExpected))
                                {
                                    var merged = ApplyTickerQuote(existing, quote, changedLease.RequestedDepth);
                                    CacheAndPublishMarketDepth(marketType, symbol, key, merged);
                                }
                                else
                                {
                                    CacheAndPublishMarketDepth(marketType, symbol, key, BuildSnapshotFromTicker(symbol, quote));
                                }

                                if (tickerRecoveryExpected)
                                {
                                    EnsureMarketDepthRecoveryWorker(marketType, symbol);
                                }
                            })
                        .ConfigureAwait(false);
                    if (_marketDepthLeases.TryGet(key, out _))
                    {
                        _tickerWebSockets[key] = tickerWebSocketId;
                        LogController.PrintDebug($"[KUCOIN] Ticker/BBO WebSocket active for {symbol}");
                    }
                    else
                    {
                        // A ticker socket that connects after the lease ends is closed, and the
                        // method still goes on to the futures mark-price step.
                        _webSocketClient.CloseWebSocketInstance(tickerWebSocketId, false);
                    }
                }

                // Mark price / index price stream (futures only).
                if (marketType == KucoinMarketType.Futures && !_instrumentWebSockets.ContainsKey(key))
                {
                    // Reference-price frames only update an existing fresh snapshot. Unlike ticker
                    // frames, they never create a snapshot by themselves.
                    var instrumentWebSocketId = await _webSocketClient.ConnectToInstrumentWebSocket(
                            symbol,
                            (callbackSymbol, quote) =>
                            {
                                // Drop frames rejected by the reference-price cache.
                                if (!_marketDepthLeases.TryGet(key, out _) ||
                                    !TryCacheReferencePriceQuote(key, quote, DateTime.UtcNow))
                                {
                                    return;
                                }

                                if (TryGetFreshMarketDepthSnapshot(key, DateTime.UtcNow, out var existing, out var referenceRecoveryExpected))
                                {
                                    var merged = ApplyReferencePriceQuote(existing, quote);
                                    CacheAndPublishMarketDepth(marketType, symbol, key, merged);
                                }

                                if (referenceRecoveryExpected)
                                {
                                    EnsureMarketDepthRecoveryWorker(marketType, symbol);
                                }
                            })
                        .ConfigureAwait(false);
                    if (_marketDepthLeases.TryGet(key, out _))
                    {
                        _instrumentWebSockets[key] = instrumentWebSocketId;
                        LogController.PrintDebug($"[KUCOIN] Mark-price WebSocket active for {symbol}");
                    }
                    else
                    {
                        _webSocketClient.CloseWebSocketInstance(instrumentWebSocketId, false);
                    }
                }
            }
            finally
            {
                subscriptionLock.Release();
            }
        }

        /// <summary>
        /// For example, a request for 5 levels uses the 5-level stream, while a request for 6
        /// levels uses the 50-level stream.
        /// </summary>
        private static int ResolveWebSocketDepth(int requestedDepth)
        {
            // Up to five levels ride the five-level stream; more levels require
            // the fifty-level stream.
            return requestedDepth > 5 ? 50 : 5;
        }

        // --- Ticker quote cache --------------------------------------------------
        //
        // Mutations are guarded by the per-key _marketDepthSnapshotLocks.

        private KucoinTickerQuote GetTickerQuote(string key)
        {
            // A quote that the recovery policy no longer counts as fresh is removed under the lock
            // and reported as null, so callers merge no quote at all.
            lock (_marketDepthSnapshotLocks.GetOrAdd(key, _ => new object()))
            {
                if (!_tickerQuotes.TryGetValue(key, out var quote))
                {
                    return null;
                }

                if (!KucoinMarketDepthRecoveryPolicy.IsFresh(quote, DateTime.UtcNow))
                {
                    _tickerQuotes.TryRemove(key, out _);
                    return null;
                }

                return quote;
            }
        }

        /// <summary>
        /// The recovery policy decides whether to accept the new quote, comparing it with the
        /// stored one, which may be absent. Only an accepted quote replaces the stored value.
        /// Because this shares the per-key lock with GetTickerQuote, removing a stale quote and
        /// storing a new one cannot interleave.
        /// </summary>
        private bool TryCacheTickerQuote(string key, KucoinTickerQuote quote, DateTime nowUtc)
        {
            lock (_marketDepthSnapshotLocks.GetOrAdd(key, _ => new object()))
            {
                _tickerQuotes.TryGetValue(key, out var currentQuote);
                if (!KucoinMarketDepthRecoveryPolicy.ShouldAcceptQuote(quote, currentQuote, nowUtc))
                {
                    return false;
                }

                _tickerQuotes[key] = quote;
                return true;
            }
        }
    }
}
