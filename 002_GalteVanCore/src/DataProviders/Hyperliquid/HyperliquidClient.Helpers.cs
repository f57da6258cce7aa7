/*
 * Helper routines for the Hyperliquid client: they turn raw JSON kline objects into
 * HistoricalCandle records, map kline intervals to wire text and fixed durations, and move
 * requested end times onto interval boundaries so history requests can stop at the last closed
 * candle. Other helpers build live-subscription keys, where a trade key is the normalized symbol
 * before the first colon of a full live key. The rest compose failure messages with 0x addresses
 * shortened, and pick balances and tick sizes from partial data. The static fields are shared by
 * every client instance.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CryptoExchange.Net.Objects;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataProviders.Hyperliquid.Models.MarketData;
using GalteVan.Core.DataProviders.Hyperliquid.Models.Request;
using GalteVan.Core.DataProviders.Hyperliquid.Models.Response;
using GalteVan.Core.DataProviders.Hyperliquid.Enums;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Services;
using GalteVan.Model.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HyperLiquid.Net;
using HyperLiquid.Net.Clients;
using HyperLiquid.Net.Enums;
using HyperLiquid.Net.Interfaces.Clients.SpotApi;
using HyperLiquid.Net.Interfaces.Clients.FuturesApi;
using HyperLiquid.Net.Objects.Models;
using HyperLiquidKlineInterval = HyperLiquid.Net.Enums.KlineInterval;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    /// <summary>
    /// Hyperliquid Client - Connects to Hyperliquid exchange and provides data feeds
    /// Supports both futures and spot trading with real-time and historical data
    /// </summary>
    public sealed partial class HyperliquidClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider, IDisposable
    {
        // Minimum order notional is 10 USD.
        private const decimal MinimumOrderNotionalUsd = 10m;
        private static readonly TimeSpan HistoricalRequestDelay = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Static, so every client instance shares one HttpClient and its connection pool instead
        /// of opening its own.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient();
        /// <summary>
        /// A count of one lets only a single holder through at a time, and being static that limit
        /// spans all client instances.
        /// </summary>
        private static readonly SemaphoreSlim HistoricalRequestThrottle = new SemaphoreSlim(1, 1);

        /// <summary>
        /// A positive Retry-After delta from the server wins; otherwise the delay grows with the
        /// square of the attempt, e.g. attempt 1 → 500 ms, 2 → 2 s, 3 → 4.5 s.
        /// </summary>
        private static TimeSpan GetHistoricalRetryDelay(HttpResponseMessage response, int attempt)
        {
            // The null-conditional chain sends a null response, or a Retry-After given as an
            // absolute date rather than a delta, to the quadratic backoff.
            if (response?.Headers?.RetryAfter?.Delta is TimeSpan retryAfterDelta && retryAfterDelta > TimeSpan.Zero)
                return retryAfterDelta;

            return TimeSpan.FromMilliseconds(500 * attempt * attempt);
        }

        /// <summary>
        /// Returns null when neither "t" nor "time" holds an open time, so callers must skip null
        /// entries. Missing price or volume fields become 0. The close time falls back to open plus
        /// the interval length; "T", the candle's last millisecond, closes it 1 ms later, as the
        /// next opens.
        /// </summary>
        private static HistoricalCandle MapDirectHistoricalCandle(string symbol, JObject item, TimeSpan intervalDuration)
        {
            // "t" is tried first, so "time" is only read when "t" is absent or unparseable.
            DateTime? openTime = ReadUnixMilliseconds(item, "t") ?? ReadUnixMilliseconds(item, "time");
            if (!openTime.HasValue)
                return null;

            // Unlike "T", a "closeTime" value is used as given, without the extra millisecond.
            DateTime closeTime = ReadUnixMilliseconds(item, "T")?.AddMilliseconds(1)
                ?? ReadUnixMilliseconds(item, "closeTime")
                ?? openTime.Value.Add(intervalDuration);

            return new HistoricalCandle
            {
                Symbol = symbol,
                Time = openTime.Value,
                EventTime = openTime.Value,
                CloseTime = closeTime,
                Open = ReadDouble(item, "o") ?? 0d,
                High = ReadDouble(item, "h") ?? 0d,
                Low = ReadDouble(item, "l") ?? 0d,
                Close = ReadDouble(item, "c") ?? 0d,
                Volume = ReadDouble(item, "v") ?? 0d,
                Count = (int?)ReadLong(item, "n"),
                IsClosed = closeTime <= DateTime.UtcNow
            };
        }

        private static string ToHyperliquidIntervalText(HyperLiquidKlineInterval interval)
        {
            // Case matters on the wire: "1M" is one month while "1m" is one minute. Unknown
            // intervals fall back to "1m", matching the one-minute fallback in
            // GetIntervalDuration.
            return interval switch
            {
                HyperLiquidKlineInterval.OneMinute => "1m",
                HyperLiquidKlineInterval.ThreeMinutes => "3m",
                HyperLiquidKlineInterval.FiveMinutes => "5m",
                HyperLiquidKlineInterval.FifteenMinutes => "15m",
                HyperLiquidKlineInterval.ThirtyMinutes => "30m",
                HyperLiquidKlineInterval.OneHour => "1h",
                HyperLiquidKlineInterval.TwoHours => "2h",
                HyperLiquidKlineInterval.FourHours => "4h",
                HyperLiquidKlineInterval.EightHours => "8h",
                HyperLiquidKlineInterval.TwelveHours => "12h",
                HyperLiquidKlineInterval.OneDay => "1d",
                HyperLiquidKlineInterval.OneWeek => "1w",
                HyperLiquidKlineInterval.OneMonth => "1M",
                _ => "1m"
            };
        }

        private static long ToUnixMilliseconds(DateTime utcTime)
        {
            // EnsureUtc runs first so local and unspecified values are converted before the offset
            // is built; a UTC-kind DateTime yields a zero offset.
            return new DateTimeOffset(EnsureUtc(utcTime)).ToUnixTimeMilliseconds();
        }

        private static DateTime? ReadUnixMilliseconds(JObject item, string propertyName)
        {
            long? value = ReadLong(item, propertyName);
            // DateTimeOffset.FromUnixTimeMilliseconds throws for values outside the DateTime
            // range, so an out-of-range timestamp raises rather than returning null.
            return value.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(value.Value).UtcDateTime : null;
        }

        /// <summary>
        /// JSON integers are read directly; any other token goes through its string form with
        /// invariant parsing, and a value that fails to parse gives null rather than an exception.
        /// </summary>
        private static long? ReadLong(JObject item, string propertyName)
        {
            JToken raw = item?[propertyName];
            if (raw == null || raw.Type == JTokenType.Null)
                return null;

            if (raw.Type == JTokenType.Integer)
                return raw.Value<long>();

            return long.TryParse(raw.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out long parsed)
                ? parsed
                : null;
        }

        private static TimeSpan GetIntervalDuration(HyperLiquidKlineInterval interval)
        {
            // Month is a fixed 31 days. FloorUtc recognizes that exact duration and routes it to
            // calendar-aware flooring instead of raw tick arithmetic.
            return interval switch
            {
                HyperLiquidKlineInterval.OneMinute => TimeSpan.FromMinutes(1),
                HyperLiquidKlineInterval.ThreeMinutes => TimeSpan.FromMinutes(3),
                HyperLiquidKlineInterval.FiveMinutes => TimeSpan.FromMinutes(5),
                HyperLiquidKlineInterval.FifteenMinutes => TimeSpan.FromMinutes(15),
                HyperLiquidKlineInterval.ThirtyMinutes => TimeSpan.FromMinutes(30),
                HyperLiquidKlineInterval.OneHour => TimeSpan.FromHours(1),
                HyperLiquidKlineInterval.TwoHours => TimeSpan.FromHours(2),
                HyperLiquidKlineInterval.FourHours => TimeSpan.FromHours(4),
                HyperLiquidKlineInterval.EightHours => TimeSpan.FromHours(8),
                HyperLiquidKlineInterval.TwelveHours => TimeSpan.FromHours(12),
                HyperLiquidKlineInterval.OneDay => TimeSpan.FromDays(1),
                HyperLiquidKlineInterval.OneWeek => TimeSpan.FromDays(7),
                HyperLiquidKlineInterval.OneMonth => TimeSpan.FromDays(31),
                _ => TimeSpan.FromMinutes(1)
            };
        }

        /// <summary>
        /// Flooring the current time gives the start of the interval still forming. An end at or
        /// past it is pulled to one tick before, so the last requested candle is closed. Example
        /// with 1h and now 14:20: an end of 15:00 becomes 13:59:59.9999999, while 13:30 is kept.
        /// </summary>
        private static DateTime ClampHistoricalEndToClosedInterval(DateTime endUtc, TimeSpan intervalDuration)
        {
            if (intervalDuration <= TimeSpan.Zero)
                return endUtc;

            // endUtc itself is not passed through EnsureUtc here, so the comparison is on raw
            // ticks and callers are expected to pass UTC.
            DateTime latestClosedIntervalStart = FloorUtc(DateTime.UtcNow, intervalDuration);
            return endUtc >= latestClosedIntervalStart
                ? latestClosedIntervalStart.AddTicks(-1)
                : endUtc;
        }


        /// <summary>
        /// Extends an end time to the last tick of the interval it falls in. Example with 1h: 10:15
        /// floors to 10:00 and becomes 10:59:59.9999999. The final guard keeps the result from ever
        /// moving earlier than the input.
        /// </summary>
        private static DateTime AlignHistoricalEndToInterval(DateTime endUtc, TimeSpan intervalDuration)
        {
            if (intervalDuration <= TimeSpan.Zero)
                return endUtc;

            DateTime aligned = EnsureUtc(endUtc);
            DateTime floored = FloorUtc(aligned, intervalDuration);
            DateTime candidate = floored.Add(intervalDuration).AddTicks(-1);
            return candidate < aligned ? aligned : candidate;
        }

        private static DateTime FloorUtc(DateTime valueUtc, TimeSpan intervalDuration)
        {
            DateTime normalized = EnsureUtc(valueUtc);
            long ticks = intervalDuration.Ticks;
            if (ticks <= 0)
                return normalized;

            // Flooring works on raw ticks from year one, which matches clock boundaries for
            // minute, hour and day intervals, and weeks from Monday (0001-01-01 was one). The
            // 31-day month duration floors to the calendar month's 1st, where 1M klines open.
            if (intervalDuration == GetIntervalDuration(HyperLiquidKlineInterval.OneMonth))
                return Managers.HistoricalDataManager.Slot(normalized, intervalDuration, 1);
            // Subtracting the remainder drops the partial interval, e.g. 10:15:30 with a 1h
            // duration leaves 10:00:00.
            long flooredTicks = normalized.Ticks - (normalized.Ticks % ticks);
            return new DateTime(flooredTicks, DateTimeKind.Utc);
        }

        private static string GetLiveKey(HyperliquidLiveDataRequest request)
        {
            // The series value is clamped to at least 1, so requests with 0 and 1 produce the same
            // key. The symbol is used as given here, while the trade keys below are normalized.
            return $"{request.Symbol}:{request.DataSeriesType}:{Math.Max(1, request.DataSeriesValue)}:{request.Interval}";
        }

        private static string GetLiveTradeKey(HyperliquidLiveDataRequest request)
        {
            // A null request or symbol becomes an empty key through NormalizeSymbol.
            return NormalizeSymbol(request?.Symbol);
        }

        private static string GetLiveTradeKey(string liveKey)
        {
            if (string.IsNullOrWhiteSpace(liveKey))
                return string.Empty;

            // Only text before the first colon is kept, e.g. "eth:…" gives "ETH"; a key with no
            // colon is normalized whole.
            int idx = liveKey.IndexOf(':');
            return NormalizeSymbol(idx >= 0 ? liveKey.Substring(0, idx) : liveKey);
        }

        private bool HasLiveCallbacksForSymbol(string tradeKey)
        {
            // Scans every live key and reduces each to its trade key, so the cost grows with the
            // number of subscriptions.
            return _liveCallbacks.Keys.Any(x => string.Equals(GetLiveTradeKey(x), tradeKey, StringComparison.OrdinalIgnoreCase));
        }

        private static string NormalizeSymbol(string symbol)
        {
            return (symbol ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Four cases: neither text → fallback; only error → error; only data → fallback plus "
        /// Response: " and data; both → error plus " Response: " and data.
        /// </summary>
        private static string BuildExchangeFailureMessage(object error, object data, string fallback)
        {
            var errorText = SerializeForLog(error);
            var dataText = SerializeForLog(data);

            if (string.IsNullOrWhiteSpace(errorText) && string.IsNullOrWhiteSpace(dataText))
                return fallback;

            if (string.IsNullOrWhiteSpace(dataText))
                return string.IsNullOrWhiteSpace(errorText) ? fallback : errorText;

            if (string.IsNullOrWhiteSpace(errorText))
                return fallback + " Response: " + dataText;

            return errorText + " Response: " + dataText;
        }

        /// <summary>
        /// Order matters: the missing-wallet check comes first, then region keywords, then the
        /// redacted provider text, then a generic line. Keyword checks read the raw provider
        /// message, but only redacted text is ever returned.
        /// </summary>
        private string BuildTradingActionFailureMessage(string providerMessage, string symbol)
        {
            string safeMessage = RedactWalletAddresses(providerMessage);
            var agentAddressText = ResolveAgentWalletAddressForLog();
            var agentSuffix = string.IsNullOrWhiteSpace(agentAddressText) ? string.Empty : " Agent: " + agentAddressText + ".";

            if (IsMissingApiWalletMessage(providerMessage))
            {
                // Only this branch appends the agent suffix, and it is dropped when no agent
                // address can be derived.
                return "Hyperliquid rejected live trading for " + symbol + ". This can happen when Hyperliquid blocks trading for the current IP/region, or when the trading key was not registered. Reconnect Wallet from a supported location and approve trading again." + agentSuffix;
            }

            if (ContainsIgnoreCase(providerMessage, "restricted") ||
                ContainsIgnoreCase(providerMessage, "not available in your region") ||
                ContainsIgnoreCase(providerMessage, "country") ||
                ContainsIgnoreCase(providerMessage, "jurisdiction"))
            {
                return "Hyperliquid rejected live trading for " + symbol + ". This may be a regional or IP restriction. " + safeMessage;
            }

            if (!string.IsNullOrWhiteSpace(safeMessage))
                return safeMessage;

            return "Hyperliquid rejected live trading for " + symbol + ".";
        }

        private string BuildAgentWalletMissingMessage(string agentAddress)
        {
            string agentText = EvmWalletValidator.ShortAddress(agentAddress);
            string suffix = string.IsNullOrWhiteSpace(agentText) ? string.Empty : " Agent: " + agentText + ".";
            return "Hyperliquid live trading is disabled because the saved trading key is not active for this wallet. Click Connect Wallet and approve trading again." + suffix;
        }

        private string ResolveAgentWalletAddress()
        {
            try
            {
                // Derives the agent address from the configured private key; any exception, such
                // as a missing or malformed key, yields an empty string so message builders simply
                // omit the agent.
                return EvmWalletValidator.NormalizeAddress(EvmWalletValidator.DeriveAddressFromPrivateKey(_options.ApiWalletPrivateKey));
            }
            catch
            {
                return string.Empty;
            }
        }

        private string ResolveAgentWalletAddressForLog()
        {
            string address = ResolveAgentWalletAddress();
            return string.IsNullOrWhiteSpace(address) ? string.Empty : EvmWalletValidator.ShortAddress(address);
        }

        private static bool IsMissingApiWalletMessage(string providerMessage)
        {
            // Both fragments must appear, in any case and order, for the message to count as a
            // missing API wallet.
            return ContainsIgnoreCase(providerMessage, "User or API Wallet") && ContainsIgnoreCase(providerMessage, "does not exist");
        }

        private static bool AgentListContainsAddress(object data, string agentAddress)
        {
            if (data == null || string.IsNullOrWhiteSpace(agentAddress))
                return false;

            string normalizedAgent = EvmWalletValidator.NormalizeAddress(agentAddress);
            try
            {
                // The whole payload is serialized and searched as text, so the address matching
                // anywhere in it, case-insensitively, counts as present. A serialization failure
                // returns false.
                string json = JsonConvert.SerializeObject(data);
                return json != null && json.IndexOf(normalizedAgent, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool ContainsIgnoreCase(string value, string pattern)
        {
            // A blank value returns false without searching.
            return !string.IsNullOrWhiteSpace(value) && value.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string RedactWalletAddresses(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value ?? string.Empty;

            // Each "0x" plus 40 hex characters is replaced by its short form. Adding 41 plus the
            // loop's own increment skips all 42 characters of the matched address.
            var result = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                if (IsAddressAt(value, i))
                {
                    string address = value.Substring(i, 42);
                    result.Append(EvmWalletValidator.ShortAddress(address));
                    i += 41;
                    continue;
                }

                result.Append(value[i]);
            }

            return result.ToString();
        }

        private static bool IsAddressAt(string value, int index)
        {
            // The bounds check comes first so the loop below never indexes past the end. Only
            // lowercase "0x" is matched, so "0X" prefixes are left as they are.
            if (index < 0 || index + 42 > value.Length)
                return false;
            if (value[index] != '0' || value[index + 1] != 'x')
                return false;

            for (int i = index + 2; i < index + 42; i++)
            {
                char ch = value[i];
                bool isHex = (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
                if (!isHex)
                    return false;
            }

            return true;
        }

        private static string SerializeForLog(object value)
        {
            if (value == null)
                return string.Empty;

            try
            {
                // Strings are returned as is so they do not gain JSON quotes; a serialization
                // failure falls back to ToString.
                if (value is string text)
                    return text;

                return JsonConvert.SerializeObject(value, Formatting.None);
            }
            catch
            {
                return value.ToString() ?? string.Empty;
            }
        }

        private static bool IsBuyAggressor(string side)
        {
            // A missing or blank side is treated as a buy. Anything other than B, Buy or Buyer,
            // such as "A" or "Sell", counts as a sell.
            if (string.IsNullOrWhiteSpace(side))
                return true;

            side = side.Trim();
            return string.Equals(side, "B", StringComparison.OrdinalIgnoreCase)
                || string.Equals(side, "Buy", StringComparison.OrdinalIgnoreCase)
                || string.Equals(side, "Buyer", StringComparison.OrdinalIgnoreCase);
        }

        private static DateTime EnsureUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc)
                return value;

            // Unspecified values are assumed local, so a value that really holds UTC but lacks the
            // kind gets shifted by the machine's offset.
            if (value.Kind == DateTimeKind.Unspecified)
                return DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime();

            return value.ToUniversalTime();
        }

        private static async Task<T> AwaitHyperliquidHistoricalRequestAsync<T>(Task<T> requestTask, HyperliquidHistoricalDataRequest historicalRequest, DateTime requestStart, DateTime requestEnd)
        {
            try
            {
                // A cancellation not caused by the caller's token, such as an internal timeout,
                // becomes a TimeoutException naming the symbol, interval and window. A
                // cancellation from the caller's token propagates unchanged.
                return await requestTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException canceledException) when (!historicalRequest.CancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException($"Hyperliquid historical data request timed out for {historicalRequest.Symbol} {historicalRequest.Interval} {requestStart:yyyy-MM-dd HH:mm} - {requestEnd:yyyy-MM-dd HH:mm} UTC.", canceledException);
            }
        }

        private static double ToDouble(decimal? value, double defaultValue = 0d)
        {
            // A null value yields the supplied default, 0 unless given.
            return value.HasValue ? (double)value.Value : defaultValue;
        }

        private static double ToDouble(decimal value)
        {
            return (double)value;
        }

        /// <summary>
        /// The first pass takes the first positive finite value. The second pass takes the first
        /// finite one, even if zero or negative. Example: (null, 0, 25) → 25; (null, 0, -3) → 0,
        /// because 0 is the first finite value.
        /// </summary>
        private static double ResolveAccountBalance(params double?[] candidates)
        {
            foreach (double? candidate in candidates)
            {
                if (candidate.HasValue && candidate.Value > 0d && !double.IsNaN(candidate.Value) && !double.IsInfinity(candidate.Value))
                    return candidate.Value;
            }

            foreach (double? candidate in candidates)
            {
                if (candidate.HasValue && !double.IsNaN(candidate.Value) && !double.IsInfinity(candidate.Value))
                    return candidate.Value;
            }

            return 0d;
        }

        private static double EstimateTickSize(double referencePrice)
        {
            // A non-positive reference price falls back to 0.000001.
            if (referencePrice <= 0)
                return 0.000001d;

            // The tick is ten to the minus number of decimal places, e.g. 2 places → 0.01.
            return Math.Pow(10d, -ResolveSignificantFigureDecimalPlaces(referencePrice));
        }
    }
}
