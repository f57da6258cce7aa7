using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Hyperliquid.Enums;
using GalteVan.Core.DataProviders.Hyperliquid.Models.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using HyperLiquid.Net.Objects.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HyperLiquidKlineInterval = HyperLiquid.Net.Enums.KlineInterval;
using HyperLiquidOrderSide = HyperLiquid.Net.Enums.OrderSide;
using OrderType = GalteVan.Core.Enums.OrderType;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    /// <summary>
    /// The client's instrument, order and account bookkeeping: instrument lists and the symbols
    /// they are remembered under, order publishing and id mapping, the account stream's orders and
    /// fills, the direct /info candle fallback, and the readers for the exchange's raw JSON.
    /// </summary>
    public sealed partial class HyperliquidClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider, IDisposable
    {
        private const double MaxMarketSlippagePercent = MarketOrderSlippageProtectionPercent;
        private const int MaxPerpetualDecimals = HyperliquidPerpMaxPriceDecimals;
        private const int MaxPriceSignificantFigures = HyperliquidMaxSignificantPriceFigures;

        public Task<MarketDepthSnapshot> GetMarketDepthAsync(Instrument instrument, int depth, CancellationToken cancellationToken = default)
        {
            return GetMarketDepthSnapshotAsync(instrument, depth, cancellationToken);
        }

        /// <summary>
        /// A perpetual of the exchange's universe with its day figures; the tick follows the
        /// exchange's price rule at the mark price, the lot is one unit of the size decimals.
        /// </summary>
        private HyperliquidInstrument MapInstrument(HyperLiquidFuturesSymbol symbol, HyperLiquidFuturesTicker ticker)
        {
            var markPrice = ToDouble(ticker?.MarkPrice);
            return new HyperliquidInstrument
            {
                Symbol = symbol.Name,
                Description = symbol.Name + "-PERP",
                Type = HyperliquidMarketType.Perpetual,
                QuoteAsset = "USDC",
                ConnectionId = ConnectionId,
                QuantityDecimals = symbol.SizeDecimals,
                MaxLeverage = symbol.MaxLeverage,
                OnlyIsolated = symbol.OnlyIsolated,
                IsDelisted = symbol.IsDelisted,
                Index = symbol.Index,
                Multiplier = 1,
                TickSize = ResolveHyperliquidPriceTickSize(symbol.SizeDecimals, markPrice),
                LotSize = (double)QuantityStep(Math.Clamp(symbol.SizeDecimals, 0, 8)),
                MarkPrice = markPrice,
                MidPrice = ToDouble(ticker?.MidPrice),
                OraclePrice = ToDouble(ticker?.OraclePrice),
                FundingRate = ToDouble(ticker?.FundingRate),
                OpenInterest = ToDouble(ticker?.OpenInterest),
                NotionalVolume = ToDouble(ticker?.Volume),
                PreviousDayPrice = ToDouble(ticker?.PreviousDayPrice)
            };
        }

        private Task<List<HyperliquidInstrument>> GetSpotInstruments()
        {
            return GetHyperliquidInstrumentsAsync();
        }

        /// <summary>
        /// "PURR/USDC" stays as it is; an index name such as "@107" becomes "Spot #107".
        /// </summary>
        private static string FormatSpotDisplayName(HyperLiquidSymbol symbol)
        {
            var name = symbol?.Name?.Trim() ?? string.Empty;
            return name.StartsWith("@", StringComparison.Ordinal)
                ? "Spot #" + name.Substring(1)
                : name;
        }

        /// <summary>
        /// Keeps the instrument under each of its symbols, so stream updates and depth that name
        /// only the coin find the platform's instrument.
        /// </summary>
        private void RememberInstrument(Instrument instrument)
        {
            if (instrument == null)
            {
                return;
            }

            foreach (var alias in EnumerateInstrumentAliases(instrument))
            {
                _instrumentBySymbol[alias] = instrument;
            }
        }

        /// <summary>
        /// Negative, so it never meets a stored instrument's id, and the same for a symbol in
        /// every run.
        /// </summary>
        private static int CreateSyntheticInstrumentId(string symbol)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(NormalizeSymbol(symbol)));
            return -(BitConverter.ToInt32(hash, 0) & 0x7FFFFFFF) - 1;
        }

        /// <summary>
        /// The instrument's stored mid, else mark, else oracle price; 0 when none is known.
        /// </summary>
        private static double GetInstrumentReferencePrice(Instrument instrument)
        {
            var hyperInstrument = ReadHyperliquidInstrument(instrument);
            if (hyperInstrument == null)
            {
                return 0;
            }

            return new[] { hyperInstrument.MidPrice, hyperInstrument.MarkPrice, hyperInstrument.OraclePrice }
                .FirstOrDefault(x => x > 0 && IsFinite(x));
        }

        /// <summary>
        /// The exchange interval of a series: the one of the same length where there is one (1, 3,
        /// 5, 15, 30 minutes; 1, 2, 4, 8, 12 hours; a day, week or month), otherwise the longest
        /// one that divides the series' length (a 7-minute series reads 1-minute candles, 6 hours
        /// reads 2 hours). Seconds and ticks read 1-minute candles.
        /// </summary>
        private static HyperLiquidKlineInterval GetInterval(int dataSeriesValue, DataSeriesType dataSeriesType)
        {
            var value = Math.Max(1, dataSeriesValue);
            int minutes;
            switch (dataSeriesType)
            {
                case DataSeriesType.Minute:
                    minutes = value;
                    break;
                case DataSeriesType.Hour:
                    minutes = value * 60;
                    break;
                case DataSeriesType.Day:
                    return value == 7 ? HyperLiquidKlineInterval.OneWeek : HyperLiquidKlineInterval.OneDay;
                case DataSeriesType.Week:
                    return HyperLiquidKlineInterval.OneWeek;
                case DataSeriesType.Month:
                    return HyperLiquidKlineInterval.OneMonth;
                default:
                    return HyperLiquidKlineInterval.OneMinute;
            }

            var intervals = new[]
            {
                (1440, HyperLiquidKlineInterval.OneDay),
                (720, HyperLiquidKlineInterval.TwelveHours),
                (480, HyperLiquidKlineInterval.EightHours),
                (240, HyperLiquidKlineInterval.FourHours),
                (120, HyperLiquidKlineInterval.TwoHours),
                (60, HyperLiquidKlineInterval.OneHour),
                (30, HyperLiquidKlineInterval.ThirtyMinutes),
                (15, HyperLiquidKlineInterval.FifteenMinutes),
                (5, HyperLiquidKlineInterval.FiveMinutes),
                (3, HyperLiquidKlineInterval.ThreeMinutes)
            };

            foreach (var (length, interval) in intervals)
            {
                if (minutes % length == 0)
                {
                    return interval;
                }
            }

            return HyperLiquidKlineInterval.OneMinute;
        }

        private static HistoricalCandle MapHistoricalCandle(string symbol, HyperLiquidKline kline)
        {
            var openTime = EnsureUtc(kline.OpenTime);
            // The kline's close time is its last millisecond; the program's bars close as the next opens.
            var closeTime = EnsureUtc(kline.CloseTime).AddMilliseconds(1);
            return new HistoricalCandle
            {
                Symbol = symbol,
                Time = openTime,
                EventTime = openTime,
                CloseTime = closeTime,
                Open = ToDouble(kline.OpenPrice),
                High = ToDouble(kline.HighPrice),
                Low = ToDouble(kline.LowPrice),
                Close = ToDouble(kline.ClosePrice),
                Volume = ToDouble(kline.Volume),
                Count = kline.TradeCount,
                IsClosed = closeTime <= DateTime.UtcNow
            };
        }

        /// <summary>
        /// One candle per open time (floored to the interval), the one read last winning, in time
        /// order. Candles without a positive close are dropped; a candle without a close time ends
        /// as the next interval opens.
        /// </summary>
        private static IEnumerable<HistoricalCandle> NormalizeHistoricalCandles(IEnumerable<HistoricalCandle> candles, string symbol, TimeSpan intervalDuration)
        {
            return (candles ?? Enumerable.Empty<HistoricalCandle>())
                .Where(x => x != null && x.Close > 0)
                .Select(x =>
                {
                    x.Time = FloorUtc(x.Time, intervalDuration);
                    x.EventTime = x.Time;
                    if (x.CloseTime <= x.Time)
                    {
                        x.CloseTime = FloorUtc(x.Time.Add(intervalDuration), intervalDuration);
                    }

                    if (string.IsNullOrWhiteSpace(x.Symbol))
                    {
                        x.Symbol = symbol;
                    }

                    return x;
                })
                .GroupBy(x => x.Time)
                .Select(x => x.Last())
                .OrderBy(x => x.Time)
                .ToList();
        }

        /// <summary>
        /// The same candles as the library path, asked of /info directly with a candleSnapshot
        /// request per 240 candles. A failed answer (status, network or a body that is no candle
        /// list) is tried again up to three times after GetHistoricalRetryDelay; a range that still
        /// fails is logged and left out, so the result may be empty.
        /// </summary>
        private async Task<List<HistoricalCandle>> GetHistoricalCandlesDirectChunkedAsync(
            string symbol,
            HyperLiquidKlineInterval interval,
            DateTime startUtc,
            DateTime endUtc,
            CancellationToken cancellationToken)
        {
            var candles = new List<HistoricalCandle>();
            var intervalDuration = GetIntervalDuration(interval);
            // Info requests name the coin as the exchange writes it ("kPEPE"), which the
            // remembered instrument keeps.
            var coin = _instrumentBySymbol.TryGetValue(NormalizeSymbol(symbol), out var instrument) && !string.IsNullOrWhiteSpace(instrument.Symbol)
                ? instrument.Symbol.Trim()
                : symbol;

            var chunkStart = startUtc;
            while (chunkStart <= endUtc)
            {
                var chunkEnd = chunkStart.AddTicks(intervalDuration.Ticks * (DirectHistoricalMaxCandlesPerRequest - 1));
                if (chunkEnd > endUtc)
                {
                    chunkEnd = endUtc;
                }

                var request = new JObject
                {
                    ["type"] = "candleSnapshot",
                    ["req"] = new JObject
                    {
                        ["coin"] = coin,
                        ["interval"] = ToHyperliquidIntervalText(interval),
                        ["startTime"] = ToUnixMilliseconds(chunkStart),
                        ["endTime"] = ToUnixMilliseconds(chunkEnd)
                    }
                };

                for (var attempt = 1; attempt <= DirectHistoricalMaxRetries; attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    HttpResponseMessage response = null;
                    try
                    {
                        using var content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
                        response = await SharedHttpClient.PostAsync(GetHyperliquidInfoUri(), content, cancellationToken).ConfigureAwait(false);
                        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                        if (response.IsSuccessStatusCode && JToken.Parse(text) is JArray items)
                        {
                            candles.AddRange(items
                                .OfType<JObject>()
                                .Select(item => MapDirectHistoricalCandle(symbol, item, intervalDuration))
                                .Where(candle => candle != null));
                            break;
                        }

                        LogController.PrintDebug($"[HYPERLIQUID] Direct historical request for {symbol} {interval} attempt {attempt} failed: {(int)response.StatusCode} {response.ReasonPhrase}.");
                    }
                    catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
                    {
                        LogController.PrintDebug($"[HYPERLIQUID] Direct historical request for {symbol} {interval} attempt {attempt} failed: {ex.Message}");
                    }

                    using (response)
                    {
                        if (attempt < DirectHistoricalMaxRetries)
                        {
                            await Task.Delay(GetHistoricalRetryDelay(response, attempt), cancellationToken).ConfigureAwait(false);
                        }
                    }
                }

                if (chunkEnd >= endUtc)
                {
                    break;
                }

                chunkStart = chunkEnd.AddMilliseconds(1);
            }

            return candles;
        }

        /// <summary>
        /// A cloid, as the exchange takes it: "0x" and 32 hex digits. A Guid gives its own digits;
        /// any other text the first 16 bytes of its SHA-256, so the same text always gives the same
        /// id.
        /// </summary>
        private static string ToClientOrderId(string value)
        {
            if (Guid.TryParse(value, out var guid))
            {
                return "0x" + guid.ToString("N");
            }

            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
            return "0x" + Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
        }

        private static bool RequiresTriggerPrice(Order order)
        {
            return order?.OrderType == OrderType.StopMarket || order?.OrderType == OrderType.StopLimit;
        }

        /// <summary>
        /// A stop order's trigger: its stop price (its limit price when it has none) on the
        /// exchange's price grid. Null for other orders and for a stop without a price.
        /// </summary>
        private static decimal? ResolveTriggerPrice(Order order)
        {
            if (!RequiresTriggerPrice(order))
            {
                return null;
            }

            var stopPrice = order.StopPrice > 0 ? order.StopPrice : order.LimitPrice;
            var normalized = NormalizeExecutionPrice(stopPrice, ToHyperOrderSide(order.OrderAction), ReadHyperliquidInstrument(order.Instrument));
            return normalized > 0 ? ToDecimalPrice(normalized) : null;
        }

        /// <summary>
        /// Writes the prices that will be sent onto the order: the limit price (a market order's
        /// protected price too) and a stop order's trigger.
        /// </summary>
        private static void ApplyNormalizedOrderPrices(Order order, double orderPrice, decimal? triggerPrice)
        {
            if (orderPrice > 0 && order.OrderType != OrderType.StopMarket)
            {
                order.LimitPrice = orderPrice;
            }

            if (triggerPrice.HasValue)
            {
                order.StopPrice = (double)triggerPrice.Value;
            }
        }

        /// <summary>
        /// Keeps a copy of the order under its client id, and the ids that lead to it, so exchange
        /// updates that name only the cloid or the oid find it.
        /// </summary>
        private void RememberOrder(Order order)
        {
            var clientOrderId = GetClientOrderId(order);
            if (string.IsNullOrWhiteSpace(clientOrderId))
            {
                return;
            }

            _ordersByClientId[clientOrderId] = (Order)order.Clone();
            _clientIdByGuid[order.Guid] = clientOrderId;
            _guidByClientId[clientOrderId] = order.Guid;
            if (order.RealId > 0)
            {
                _clientIdByOrderId[order.RealId] = clientOrderId;
            }
        }

        /// <summary>
        /// Hands the order to OrderStatusChanged; an order already tracked under its client id has
        /// its copy brought up to date first.
        /// </summary>
        private void PublishOrder(Order order)
        {
            if (order == null)
            {
                return;
            }

            var clientOrderId = !string.IsNullOrWhiteSpace(order.RealGuid) ? order.RealGuid : order.Sid;
            if (!string.IsNullOrWhiteSpace(clientOrderId) && _ordersByClientId.ContainsKey(clientOrderId))
            {
                RememberOrder(order);
            }

            order.ExternalAccountId ??= _options.MainWalletAddress;
            OrderStatusChanged?.Invoke(this, new OrderStatusChangedResponse
            {
                Order = order,
                ExternalAccountId = order.ExternalAccountId,
                ProviderScopeKey = order.ProviderScopeKey
            });
        }

        /// <summary>
        /// The account's balances as the typed account request gives them, read with the same
        /// rules as the raw clearinghouse state.
        /// </summary>
        private void PublishAccountSnapshot(HyperLiquidFuturesAccount account)
        {
            if (account == null)
            {
                return;
            }

            PublishRawClearinghouseState(JObject.FromObject(new
            {
                withdrawable = account.Withdrawable,
                marginSummary = new { accountValue = account.MarginSummary?.AccountValue },
                crossMarginSummary = new { accountValue = account.CrossMarginSummary?.AccountValue },
                assetPositions = (account.Positions ?? Array.Empty<HyperLiquidPosition>()).Select(x => new
                {
                    position = new
                    {
                        coin = x.Symbol,
                        szi = x.Quantity,
                        entryPx = x.EntryPrice,
                        leverage = new { type = x.LeverageType, value = x.Leverage },
                        liquidationPx = x.LiquidationPrice,
                        marginUsed = x.MarginUsed,
                        unrealizedPnl = x.UnrealizedPnl
                    }
                })
            }), "client");
        }

        private void PublishAccountBalance(double accountBalance, double? unrealized, double availableBalance)
        {
            AccountChanged?.Invoke(this, new AccountChangedResponse
            {
                StartingCapital = accountBalance,
                Realized = _realizedPnl,
                Unrealized = unrealized,
                AvailableBalance = availableBalance,
                ExternalAccountId = _options.MainWalletAddress,
                ExternalAccountCurrency = "USDC",
                ProviderDisplayName = "Hyperliquid " + EvmWalletValidator.ShortAddress(_options.MainWalletAddress)
            });
        }

        /// <summary>
        /// An open order from the typed request, read as the account stream's orders are.
        /// </summary>
        private void PublishOpenOrder(HyperLiquidOpenOrder order)
        {
            if (order == null)
            {
                return;
            }

            PublishRawOrder(new JObject
            {
                ["coin"] = order.Symbol,
                ["side"] = order.Side == HyperLiquidOrderSide.Buy ? "B" : "A",
                ["limitPx"] = order.Price,
                ["sz"] = order.Quantity,
                ["origSz"] = order.OriginalQuantity,
                ["oid"] = order.OrderId,
                ["cloid"] = order.ClientOrderId,
                ["timestamp"] = new DateTimeOffset(EnsureUtc(order.Timestamp)).ToUnixTimeMilliseconds(),
                ["orderType"] = order.OrderType,
                ["isTrigger"] = order.IsTrigger,
                ["triggerPx"] = order.TriggerPrice,
                ["reduceOnly"] = order.ReduceOnly
            }, OrderState.Working);
        }

        /// <summary>
        /// One order as the exchange reports it ({coin, side, limitPx, sz, origSz, oid, cloid,
        /// timestamp, ...}). An order this client tracks (by cloid, or oid through its cloid) keeps
        /// its platform Guid and details; another becomes a new order. A working order with part
        /// of its size gone counts as part filled.
        /// </summary>
        private void PublishRawOrder(JObject rawOrder, OrderState state, DateTime? timestamp = null)
        {
            if (rawOrder == null)
            {
                return;
            }

            var clientOrderId = ReadString(rawOrder, "cloid");
            var orderId = ReadLong(rawOrder, "oid");
            if (string.IsNullOrWhiteSpace(clientOrderId) && orderId.HasValue)
            {
                _clientIdByOrderId.TryGetValue(orderId.Value, out clientOrderId);
            }

            var remaining = ReadDouble(rawOrder, "sz");
            var original = ReadDouble(rawOrder, "origSz") ?? remaining;
            Order order;
            if (!string.IsNullOrWhiteSpace(clientOrderId) && _ordersByClientId.TryGetValue(clientOrderId, out var tracked))
            {
                order = (Order)tracked.Clone();
            }
            else
            {
                var symbol = NormalizeSymbol(ReadString(rawOrder, "coin"));
                var triggerPrice = ReadDouble(rawOrder, "triggerPx") ?? 0;
                order = new Order
                {
                    Guid = ResolveGuid(clientOrderId, orderId) ?? Guid.NewGuid().ToString(),
                    Instrument = string.IsNullOrWhiteSpace(symbol) ? null : ResolveInstrument(symbol),
                    OrderAction = ToNativeOrderAction(ReadString(rawOrder, "side"), ReadBool(rawOrder, "reduceOnly") ?? false, null),
                    OrderType = ToNativeOrderType(rawOrder),
                    Quantity = original ?? 0,
                    LimitPrice = ReadDouble(rawOrder, "limitPx") ?? 0,
                    StopPrice = triggerPrice,
                    OrderInitDate = ToLocalTime(ReadDateTime(rawOrder, "timestamp") ?? DateTime.UtcNow)
                };
                order.Sid = clientOrderId ?? orderId?.ToString(CultureInfo.InvariantCulture);
                order.RealGuid = clientOrderId;
            }

            if (orderId.HasValue && orderId.Value > 0)
            {
                order.RealId = orderId.Value;
                if (!string.IsNullOrWhiteSpace(clientOrderId))
                {
                    _clientIdByOrderId[orderId.Value] = clientOrderId;
                }
            }

            if (remaining.HasValue && original.HasValue)
            {
                order.RemainingQuantity = remaining.Value;
                order.FilledQuantity = Math.Max(0, original.Value - remaining.Value);
            }

            order.OrderState = state == OrderState.Working && order.FilledQuantity > 0 ? OrderState.PartFilled : state;
            if (order.OrderState == OrderState.Filled)
            {
                order.OrderFillDate = ToLocalTime(timestamp ?? DateTime.UtcNow);
            }

            if (!string.IsNullOrWhiteSpace(clientOrderId))
            {
                _clientIdByGuid[order.Guid] = clientOrderId;
                _guidByClientId[clientOrderId] = order.Guid;
                _ordersByClientId[clientOrderId] = (Order)order.Clone();
            }

            PublishOrder(order);
        }

        /// <summary>
        /// The account's fills ({isSnapshot, fills: [{coin, px, sz, side, time, oid, cloid, tid,
        /// hash, closedPnl, fee}]}). The snapshot sent on subscribing is history: its fills are only
        /// marked as seen. Each new fill counts once: it adds its closed PnL less its fee to the
        /// realized PnL, and a tracked order takes its filled size and price.
        /// </summary>
        private void PublishRawUserFills(JObject data)
        {
            var fills = data?["fills"] as JArray;
            if (fills == null)
            {
                return;
            }

            var isSnapshot = ReadBool(data, "isSnapshot") ?? false;
            var realizedChanged = false;
            foreach (var fill in fills.OfType<JObject>())
            {
                var key = string.Join(":", ReadString(fill, "hash"), ReadString(fill, "tid"), ReadString(fill, "oid"), ReadString(fill, "time"), ReadString(fill, "sz"));
                if (!_processedFillKeys.TryAdd(key, 0) || isSnapshot)
                {
                    continue;
                }

                var closedPnl = ReadDouble(fill, "closedPnl") ?? 0;
                var fee = ReadDouble(fill, "fee") ?? 0;
                if (closedPnl != 0 || fee != 0)
                {
                    _realizedPnl = (_realizedPnl ?? 0) + closedPnl - fee;
                    realizedChanged = true;
                }

                var orderId = ReadLong(fill, "oid");
                var clientOrderId = ReadString(fill, "cloid");
                if (string.IsNullOrWhiteSpace(clientOrderId) && orderId.HasValue)
                {
                    _clientIdByOrderId.TryGetValue(orderId.Value, out clientOrderId);
                }

                if (string.IsNullOrWhiteSpace(clientOrderId) || !_ordersByClientId.TryGetValue(clientOrderId, out var tracked))
                {
                    continue;
                }

                var size = ReadDouble(fill, "sz") ?? 0;
                var price = ReadDouble(fill, "px") ?? 0;
                var filled = orderId.HasValue
                    ? _filledQuantityByOrderId.AddOrUpdate(orderId.Value, size, (_, total) => total + size)
                    : tracked.FilledQuantity + size;

                var order = (Order)tracked.Clone();
                // The fill price becomes the size-weighted average of the order's fills.
                order.FillPrice = filled > 0 ? (order.FillPrice * (filled - size) + price * size) / filled : price;
                order.FilledQuantity = filled;
                order.RemainingQuantity = Math.Max(0, order.Quantity - filled);
                order.Fee += fee;
                order.FeeCurrency = ReadString(fill, "feeToken") ?? order.FeeCurrency;
                order.OrderFillDate = ToLocalTime(ReadDateTime(fill, "time") ?? DateTime.UtcNow);
                if (orderId.HasValue && orderId.Value > 0)
                {
                    order.RealId = orderId.Value;
                }

                order.OrderState = filled + 1e-12 >= order.Quantity ? OrderState.Filled : OrderState.PartFilled;
                _ordersByClientId[clientOrderId] = (Order)order.Clone();
                PublishOrder(order);
            }

            if (realizedChanged)
            {
                AccountChanged?.Invoke(this, new AccountChangedResponse
                {
                    Realized = _realizedPnl,
                    ExternalAccountId = _options.MainWalletAddress
                });
            }
        }

        /// <summary>
        /// User events: fills are read as the fill channel's, and an order the exchange cancelled on
        /// its own ("nonUserCancel": [{coin, oid}]) is published cancelled when this client tracks
        /// it. Funding and liquidation events are logged.
        /// </summary>
        private void PublishRawUserEvents(JObject data)
        {
            if (data == null)
            {
                return;
            }

            if (data["fills"] is JArray)
            {
                PublishRawUserFills(data);
            }

            foreach (var cancel in (data["nonUserCancel"] as JArray ?? new JArray()).OfType<JObject>())
            {
                if (ResolveGuid(ReadString(cancel, "cloid"), ReadLong(cancel, "oid")) != null)
                {
                    PublishRawOrder(cancel, OrderState.Cancelled);
                }
            }

            if (data["liquidation"] != null || data["funding"] != null)
            {
                LogController.PrintDebug("[HYPERLIQUID] User event: " + data.ToString(Formatting.None));
            }
        }

        private static DateTime ToLocalTime(DateTime utc)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(EnsureUtc(utc), SystemOptions.Instance.TimeZone);
        }

        /// <summary>
        /// A JSON number or numeric string ("123.45"); null when missing, null or not a number.
        /// </summary>
        private static double? ReadDouble(JToken item, string propertyName)
        {
            var raw = item is JObject obj ? obj[propertyName] : null;
            if (raw == null || raw.Type == JTokenType.Null)
                return null;

            if (raw.Type == JTokenType.Float || raw.Type == JTokenType.Integer)
                return raw.Value<double>();

            return double.TryParse(raw.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
        }

        private static string ReadString(JToken item, string propertyName)
        {
            var raw = item is JObject obj ? obj[propertyName] : null;
            return raw == null || raw.Type == JTokenType.Null ? null : raw.ToString();
        }

        private static bool? ReadBool(JToken item, string propertyName)
        {
            var raw = item is JObject obj ? obj[propertyName] : null;
            if (raw == null || raw.Type == JTokenType.Null)
                return null;

            if (raw.Type == JTokenType.Boolean)
                return raw.Value<bool>();

            return bool.TryParse(raw.ToString(), out var parsed) ? parsed : null;
        }

        /// <summary>
        /// Unix milliseconds as UTC.
        /// </summary>
        private static DateTime? ReadDateTime(JToken item, string propertyName)
        {
            return ReadUnixMilliseconds(item as JObject, propertyName);
        }

        /// <summary>
        /// The API Address option as the REST base, without a trailing slash; null when it is blank
        /// and the exchange's own addresses are used.
        /// </summary>
        private string GetCustomRestAddress()
        {
            return string.IsNullOrWhiteSpace(_options.ApiAddress) ? null : _options.ApiAddress.Trim().TrimEnd('/');
        }

        /// <summary>
        /// The REST base with ws in place of http (wss for https).
        /// </summary>
        private string GetCustomSocketAddress()
        {
            var rest = GetCustomRestAddress();
            if (rest == null)
            {
                return null;
            }

            return rest.StartsWith("https", StringComparison.OrdinalIgnoreCase)
                ? "wss" + rest.Substring(5)
                : "ws" + rest.Substring(4);
        }
    }
}
