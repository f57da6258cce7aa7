/*
 * Holds shared helpers for the KuCoin client: mapping candle granularity to kline type strings and
 * back, UTC and Unix time conversion, lenient parsing of JSON tokens, and the signed POST and
 * DELETE path for private calls. A signed call enters the private rate-limit coordinator, stamps a
 * fresh timestamp, adds Classic signature headers and sends the request. It retries once, after
 * resynchronising TimestampOffset, when KuCoin rejects the timestamp. The static fields are shared
 * by every KucoinClient instance in the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Net;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Interfaces;
using GalteVan.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parquet;
using Parquet.Serialization;

namespace GalteVan.Core.DataProviders.Kucoin;

public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IOrderRoutingCapabilities, IClientOrderReconciliationProvider, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly KucoinConnectionOptions _options;
    /// <summary>
    /// Stays null until GetGatewayTransport first runs in BrokerOAuth mode; later calls reuse the
    /// same transport.
    /// </summary>
    private IKucoinPrivateTransport? _gatewayTransport;
    private readonly KucoinPrivateRateLimitCoordinator _privateRateLimits;
    /// <summary>
    /// Added to the local UTC clock in GetRequestTimestamp, so signed timestamps follow the server
    /// clock rather than the machine clock.
    /// </summary>
    public TimeSpan TimestampOffset { get; set; }

    public string Message { get; set; } = "";

    private static readonly TimeSpan AccountRefreshInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan PublicHttpRequestSpacing = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan PublicHttpMaxRetryDelay = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan ActualFeeRateCacheLifetime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// FDUSD and TUSD, which both end in USD, are listed before USD itself.
    /// </summary>
    private static readonly string[] SpotQuoteSuffixes = ["FDUSD", "USDT", "USDC", "TUSD", "DAI", "USD", "BTC", "ETH", "KCS", "EUR", "GBP", "AUD", "CAD", "JPY", "TRY", "BRL"];
    /// <summary>
    /// Static with a single permit, so at most one holder across all client instances at a time.
    /// </summary>
    private static readonly SemaphoreSlim PublicHttpSemaphore = new(1, 1);
    private static readonly object PublicHttpClockLock = new();
    /// <summary>
    /// Static and paired with PublicHttpClockLock, so every instance reads and writes the same
    /// next-request time.
    /// </summary>
    private static DateTime _nextPublicHttpRequestUtc = DateTime.MinValue;
    /// <summary>
    /// Keys compare case-insensitively, so keys differing only in letter case share one cache entry
    /// and one lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<DateTime, string>> KucoinArchiveKlineIndexCache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> KucoinArchiveKlineIndexLocks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Outcome of reading one page of archive keys; the continuation fields carry whatever the
    /// listing returned for fetching the next page.
    /// </summary>
    private sealed class KucoinArchiveIndexPage
    {
        /// <summary>
        /// One shared instance with Success false and no keys, returned instead of allocating a new
        /// failure object.
        /// </summary>
        public static readonly KucoinArchiveIndexPage Failed = new()
        {
            Success = false,
            Keys = Array.Empty<string>()
        };

        public bool Success { get; set; }
        public IReadOnlyList<string> Keys { get; set; } = Array.Empty<string>();
        public bool IsTruncated { get; set; }
        public string? NextContinuationToken { get; set; }
        public string? NextMarker { get; set; }
    }

    /// <summary>
    /// An explicit SpotInterval wins unchanged. Otherwise granularity is clamped to at least 1 and
    /// rounded up to the next supported bucket: 45 gives "1hour", 0 or a null request gives "1min",
    /// and anything above 10080 gives "1month".
    /// </summary>
    private static string ResolveKlineType(KucoinLiveDataRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request?.SpotInterval))
            return request.SpotInterval!;

        int granularity = Math.Max(1, request?.GranularityMinutes ?? 1);

        return granularity switch
        {
            <= 1 => "1min",
            <= 3 => "3min",
            <= 5 => "5min",
            <= 15 => "15min",
            <= 30 => "30min",
            <= 60 => "1hour",
            <= 120 => "2hour",
            <= 240 => "4hour",
            <= 480 => "8hour",
            <= 720 => "12hour",
            <= 1440 => "1day",
            <= 10080 => "1week",
            _ => "1month",
        };
    }

    /// <summary>
    /// Reads the leading digits as the count (default 1 when absent or not positive) and the unit
    /// by substring. "4hour" gives 4 hours and "1month" gives 30 days; "15min" and any unrecognised
    /// unit fall through to minutes. Together with ResolveKlineType, a 45-minute request comes back
    /// as 60 minutes.
    /// </summary>
    private static TimeSpan ResolveIntervalFromKlineType(string intervalType)
    {
        if (string.IsNullOrWhiteSpace(intervalType))
            return TimeSpan.FromMinutes(1);

        var normalized = intervalType.Trim().ToLowerInvariant();
        var digits = new string(normalized.TakeWhile(char.IsDigit).ToArray());
        if (!int.TryParse(digits, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) || value <= 0)
            value = 1;

        if (normalized.Contains("hour", StringComparison.OrdinalIgnoreCase)) return TimeSpan.FromHours(value);
        if (normalized.Contains("day", StringComparison.OrdinalIgnoreCase)) return TimeSpan.FromDays(value);
        if (normalized.Contains("week", StringComparison.OrdinalIgnoreCase)) return TimeSpan.FromDays(7 * value);
        if (normalized.Contains("month", StringComparison.OrdinalIgnoreCase)) return TimeSpan.FromDays(30 * value);

        return TimeSpan.FromMinutes(value);
    }

    /// <summary>
    /// The symbol is trimmed, so padded and unpadded symbols map to one key; a null symbol leaves
    /// nothing after the colon.
    /// </summary>
    private static string GetMarketDepthKey(KucoinMarketType marketType, string symbol)
        => $"{marketType}:{symbol?.Trim()}";

    private sealed partial class KucoinLiveSubscriptionState
    {
        private int _reconciliationWorkerStarted;
        private int _initialJoinState;
    }


    /// <summary>
    /// ToUniversalTime treats Unspecified values as local time, so those are shifted by the
    /// machine's UTC offset, not just relabelled.
    /// </summary>
    private static DateTime EnsureUtc(DateTime value)
    {
        // Treat our internal DateTime representation as UTC to avoid ambiguity.
        return value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
    }

    /// <summary>
    /// Mutates the candle in place and returns the same instance. A null candle returns null
    /// despite the non-nullable return type.
    /// </summary>
    private static IHistoricalCandle ToChartTimeCandle(IHistoricalCandle candle)
    {
        if (candle is null)
            return null!;

        candle.Time = ToChartTime(candle.Time);
        candle.EventTime = ToChartTime(candle.EventTime);
        candle.CloseTime = ToChartTime(candle.CloseTime);
        return candle;
    }

    /// <summary>
    /// Chart times are UTC, as the history's and the store's. Times of kind Unspecified or Local
    /// are relabelled as UTC without shifting, unlike EnsureUtc, which converts them.
    /// </summary>
    private static DateTime ToChartTime(DateTime utcTimestamp)
    {
        return utcTimestamp.Kind == DateTimeKind.Utc
            ? utcTimestamp
            : DateTime.SpecifyKind(utcTimestamp, DateTimeKind.Utc);
    }

    /// <summary>
    /// Local and Unspecified values go through EnsureUtc first, so they are converted before
    /// counting seconds from the epoch.
    /// </summary>
    private static long ToUnixSeconds(DateTime value)
    {
        return new DateTimeOffset(EnsureUtc(value)).ToUnixTimeSeconds();
    }

    private static long ToUnixMilliseconds(DateTime value)
    {
        return new DateTimeOffset(EnsureUtc(value)).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// A missing or unparseable token becomes 0 via ToLong, which yields the Unix epoch rather than
    /// an error.
    /// </summary>
    private static DateTime FromUnixSeconds(JToken token)
    {
        var seconds = ToLong(token);
        return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
    }

    private static DateTime FromUnixMilliseconds(JToken token)
    {
        var milliseconds = ToLong(token);
        return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
    }

    /// <summary>
    /// JSON numbers and numeric strings both go through ToString before parsing. Null or anything
    /// that doesn't parse as a long returns 0.
    /// </summary>
    private static long ToLong(JToken token)
    {
        if (token == null)
            return 0;

        if (long.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
            return value;

        return 0;
    }

    /// <summary>
    /// Same parsing as ToLong but as a double, returning defaultValue instead of 0 for null or
    /// unparseable tokens.
    /// </summary>
    private static double ToDouble(JToken token, double defaultValue = 0)
    {
        if (token == null)
            return defaultValue;

        if (double.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
            return value;

        return defaultValue;
    }

    /// <summary>
    /// Only a token whose text parses as a bool and is true yields true. Null, "1", "yes" and
    /// "false" all yield false.
    /// </summary>
    private static bool ToBool(JToken token)
    {
        return bool.TryParse(token?.ToString(), out var value) && value;
    }

    /// <summary>
    /// The body is serialized once, and the same string is both sent and signed, so the signature
    /// matches the bytes on the wire. At most two attempts run; only a timestamp rejection on the
    /// first one leads to the second.
    /// </summary>
    private async Task<JObject?> PostJson(string url, object body, KucoinMarketType marketType)
    {
        var requestPath = GetSigningRequestTarget(url);
        // Sign the exact JSON octets that the request carries; never serialize the body again.
        var bodyJson = JsonConvert.SerializeObject(body);
        // Only the timestamp header changes on this replay. Everything else in the signed triple,
        // including the JSON body's canonical bytes, remains exactly as it was on attempt one.
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            string timestamp;
            // The rate-limit lease covers sending, reading the response and, on a timestamp error,
            // the awaited resynchronisation. It is released when control leaves this block.
            using (await _privateRateLimits.EnterAsync(marketType).ConfigureAwait(false))
            {
                // Taken inside the lease and again on each attempt, so a retry after
                // resynchronisation carries the corrected time.
                timestamp = GetRequestTimestamp();
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
                AddAuthenticationHeaders(request, "POST", requestPath, timestamp, bodyJson);

                using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var payload = TryParseObject(content);
                var providerCode = payload?["code"]?.ToString();
                // Every response, successful or not, is reported with its attempt number before
                // the success check.
                _privateRateLimits.Observe(marketType, response, providerCode, attempt);

                // Success needs a 2xx status and either no provider code or "200000"; a 2xx with
                // any other code is treated as an error.
                if (response.IsSuccessStatusCode && (string.IsNullOrEmpty(providerCode) || providerCode == "200000"))
                {
                    // An unreadable success body leaves the mutation's outcome unknown, so it
                    // surfaces as the ambiguous-response exception rather than a null result.
                    if (payload == null)
                        throw new KucoinAmbiguousResponseException("KuCoin returned a successful status with an empty or malformed mutation response.", response.StatusCode, null);

                    // Returns the "data" object when there is one. If "data" is missing, an array
                    // or a scalar, the whole envelope is returned.
                    return (payload["data"] as JObject) ?? payload;
                }

                var exception = CreateKucoinApiException(response.StatusCode, response.ReasonPhrase, content);
                // Rate-limit errors are thrown at once and never retried here, even on the first
                // attempt.
                if (KucoinPrivateRateLimitCoordinator.IsRateLimited(response, providerCode))
                    throw exception;
                if (attempt == 1 && IsTimestampAuthenticationError(exception))
                {
                    await SynchronizeTimestampOffset().ConfigureAwait(false);
                    continue;
                }
                throw exception;
            }

        }

        // Each second attempt either returns or throws, so this line runs only if the loop bounds
        // change.
        throw new InvalidOperationException("KuCoin signed POST exhausted its bounded retry.");
    }


    /// <summary>
    /// Same flow as PostJson, signed with an empty body. An unreadable success body throws
    /// JsonException here instead of the ambiguous-response exception.
    /// </summary>
    private async Task<JObject?> DeleteJson(string url, KucoinMarketType marketType)
    {
        var requestPath = GetSigningRequestTarget(url);

        for (int attempt = 1; attempt <= 2; attempt++)
        {
            string timestamp;
            using (await _privateRateLimits.EnterAsync(marketType).ConfigureAwait(false))
            {
                timestamp = GetRequestTimestamp();
                using var request = new HttpRequestMessage(HttpMethod.Delete, url);
                AddAuthenticationHeaders(request, "DELETE", requestPath, timestamp, string.Empty);

                using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var payload = TryParseObject(content);
                var providerCode = payload?["code"]?.ToString();
                _privateRateLimits.Observe(marketType, response, providerCode, attempt);

                if (response.IsSuccessStatusCode && (string.IsNullOrEmpty(providerCode) || providerCode == "200000"))
                {
                    return (payload?["data"] as JObject) ?? payload ?? throw new JsonException("KuCoin returned an empty JSON response.");
                }

                var exception = CreateKucoinApiException(response.StatusCode, response.ReasonPhrase, content);
                if (KucoinPrivateRateLimitCoordinator.IsRateLimited(response, providerCode))
                    throw exception;
                if (attempt == 1 && IsTimestampAuthenticationError(exception))
                {
                    await SynchronizeTimestampOffset().ConfigureAwait(false);
                    continue;
                }
                throw exception;
            }
        }

        throw new InvalidOperationException("KuCoin signed DELETE exhausted its bounded retry.");
    }

    /// <summary>
    /// Returns null for blank text, invalid JSON, or JSON whose root is not an object, such as an
    /// array.
    /// </summary>
    private static JObject? TryParseObject(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return null;

        try
        {
            return JObject.Parse(content);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Matches provider code "400002" or any message mentioning "timestamp". Because the message
    /// embeds KuCoin's own msg text, that text alone can trigger the retry.
    /// </summary>
    private static bool IsTimestampAuthenticationError(KucoinApiException? exception)
    {
        if (exception == null)
            return false;

        return string.Equals(exception.ProviderCode, "400002", StringComparison.OrdinalIgnoreCase)
               || exception.Message.Contains("timestamp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With a body of {"code":"400002","msg":"Invalid KC-API-TIMESTAMP"} the message is "KuCoin API
    /// error 400002: Invalid KC-API-TIMESTAMP". With no msg it becomes, for example, "KuCoin
    /// request failed (HTTP 500 Internal Server Error).", and a msg without a code uses the numeric
    /// status instead.
    /// </summary>
    private static KucoinApiException CreateKucoinApiException(HttpStatusCode statusCode, string reasonPhrase, string? content)
    {
        string? providerCode = null;
        string? providerMessage = null;
        if (!string.IsNullOrWhiteSpace(content))
        {
            try
            {
                var payload = JObject.Parse(content);
                providerCode = payload["code"]?.ToString();
                providerMessage = payload["msg"]?.ToString();
            }
            catch (JsonException)
            {
            }
        }

        var fallback = $"HTTP {(int)statusCode} {reasonPhrase}".Trim();
        var message = string.IsNullOrWhiteSpace(providerMessage)
            ? "KuCoin request failed (" + fallback + ")."
            : "KuCoin API error " + (providerCode ?? ((int)statusCode).ToString(CultureInfo.InvariantCulture)) + ": " + providerMessage;
        return new KucoinApiException(message, statusCode, providerCode, content);
    }

    private void AddAuthenticationHeaders(HttpRequestMessage request, string method, string requestPath, string timestamp, string bodyJson)
    {
        // BrokerOAuth requests go through the gateway transport, so local Classic signing refuses
        // them outright.
        if (_options?.AuthMode == KucoinAuthMode.BrokerOAuth)
        {
            throw new InvalidOperationException("BrokerOAuth private requests must use the GalteVan KuCoin gateway; local Classic signing is disabled.");
        }

        // Missing options leave key, secret and passphrase as empty strings, and signing still
        // runs with them.
        var apiKey = _options?.APIKey ?? string.Empty;
        var apiSecret = _options?.APISecret ?? string.Empty;
        var apiPassphrase = _options?.APIPassphrase ?? string.Empty;

        // The signature covers timestamp, method, path with query, and body. The same timestamp
        // string is sent in KC-API-TIMESTAMP, so all three must come from one call.
        var signature = KucoinRequestSigner.CreateApiSignature(timestamp, method, requestPath, bodyJson, apiSecret);
        var passphrase = KucoinRequestSigner.CreatePassphraseSignature(apiPassphrase, apiSecret);

        request.Headers.Add("KC-API-KEY", apiKey);
        request.Headers.Add("KC-API-SIGN", signature);
        request.Headers.Add("KC-API-TIMESTAMP", timestamp);
        request.Headers.Add("KC-API-PASSPHRASE", passphrase);
        request.Headers.Add("KC-API-KEY-VERSION", GetConfiguredApiKeyVersion().ToString(CultureInfo.InvariantCulture));
    }

    private bool IsGatewayAuthMode => _options?.AuthMode == KucoinAuthMode.BrokerOAuth;

    private IKucoinPrivateTransport GetGatewayTransport()
    {
        if (!IsGatewayAuthMode)
            throw new InvalidOperationException("The KuCoin gateway transport is unavailable in Manual API Keys mode.");

        // If Create returns null the throw happens before assignment, so the field stays null and
        // the next call tries Create again.
        return _gatewayTransport ??= KucoinGatewayTransportRuntime.Create(_options)
            ?? throw new InvalidOperationException("The KuCoin gateway transport is not initialized. Restart GalteVan and try again.");
    }

    private static double DecimalToDouble(decimal value)
    {
        try
        {
            return decimal.ToDouble(value);
        }
        catch (OverflowException)
        {
            throw new InvalidOperationException("KuCoin gateway returned a numeric value outside GalteVan's supported range.");
        }
    }

    private int GetConfiguredApiKeyVersion()
    {
        // Missing options default to version 3; any value other than 2 or 3 throws.
        var version = _options?.ApiKeyVersion ?? 3;
        if (version is not (2 or 3))
        {
            throw new InvalidOperationException($"Unsupported KuCoin API key version {version}. Select version 2 or 3 to match the KuCoin API Management page.");
        }

        return version;
    }

    private sealed record ResolvedSubmissionOutcome(
        OrderResponse Response,
        ClientOrderReconciliationResult Reconciliation);

    /// <summary>
    /// Example: if the local clock reads t milliseconds and TimestampOffset is +1500 ms, the header
    /// carries t+1500 as an invariant decimal string.
    /// </summary>
    private string GetRequestTimestamp()
    {
        var now = DateTimeOffset.UtcNow + TimestampOffset;
        return now.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps only the path and query, unescaped, so "/api/v1/orders?x=a%20b" is signed as
    /// "/api/v1/orders?x=a b". Scheme and host are dropped.
    /// </summary>
    private static string GetSigningRequestTarget(string url)
    {
        var uri = new Uri(url);
        return Uri.UnescapeDataString(uri.PathAndQuery);
    }

    private sealed record KucoinFuturesRoutingIdentity(
        string SettlementCurrency,
        string? ProviderScopeKey,
        string? ExternalAccountId);

    private sealed record KucoinFuturesCandleReconciliationCandidate(
        DateTime OpenTimeUtc,
        DateTime CloseTimeUtc,
        ICandle StreamCandle);

}
