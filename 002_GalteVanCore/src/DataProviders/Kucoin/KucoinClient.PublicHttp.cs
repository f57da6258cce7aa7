/*
 * Sends KuCoin public and signed GET requests with retries, caches and publishes order-book
 * snapshots, parses depth and candle rows, and maps a series type and size to KuCoin interval
 * codes. Public calls go through GetJson, which takes PublicHttpSemaphore and then waits on a
 * static next-request clock. ScheduleNextPublicHttpRequest only moves that clock later, using
 * delays from ResolveKucoinRetryDelay. Signed calls go through GetSignedJson, which passes through
 * a per-market private rate-limit gate and may resynchronise the timestamp once. Depth snapshots
 * are stored per key under a per-key lock that CloseMarketDepthSubscription also takes. Interval
 * helpers try an exact native size first, then live overrides, then a rounding fallback.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.Kucoin.Websockets;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataProviders.Kucoin
{
    /// <summary>
    /// High-level client for KuCoin spot and futures market data.
    /// </summary>
    public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IMarketDepthProvider, IOrderRoutingCapabilities, IClientOrderReconciliationProvider, IDisposable
    {
        /// <summary>
        /// Public GET with up to 5 attempts. Every attempt takes the shared semaphore and then
        /// waits for the shared pacing slot, so all public calls in the process are serialised and
        /// spaced. A body code other than "200000" throws at once. A body with no code is returned
        /// as it is. requestSending runs as each attempt's request is sent.
        /// </summary>
        private async Task<JObject> GetJson(string url, CancellationToken cancellationToken = default, Action requestSending = null)
        {
            // These keep the most recent response so the HTTP error thrown after the loop can
            // report its status, reason phrase and body.
            string lastContent = null;
            HttpStatusCode lastStatusCode = 0;
            string lastReasonPhrase = null;

            // The loop only ends through a return, a throw or the break on a non-success status,
            // because every continue requires attempt < 5.
            for (int attempt = 1; attempt <= 5; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The semaphore is taken before the clock is read, so one holder at a time waits
                // for the slot and sends.
                await PublicHttpSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    await WaitForPublicHttpSlot(cancellationToken).ConfigureAwait(false);
                    // The callback runs on every attempt, after the pacing wait and just before
                    // the send, so it can fire up to five times per call.
                    requestSending?.Invoke();
                    using (HttpResponseMessage response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false))
                    {
                        // The body is read before the status is checked so that the error paths
                        // and the final exception can include it.
                        lastContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                        lastStatusCode = response.StatusCode;
                        lastReasonPhrase = response.ReasonPhrase;

                        if (response.StatusCode == HttpStatusCode.TooManyRequests)
                        {
                            // There is no Task.Delay on this path. The delay is pushed onto the
                            // shared clock, and the next attempt's WaitForPublicHttpSlot waits it
                            // out, holding back other public callers as well.
                            TimeSpan rateLimitDelay = ResolveKucoinRetryDelay(response, attempt);
                            ScheduleNextPublicHttpRequest(rateLimitDelay);
                            // On the fifth 429 the code falls through to the status check, breaks,
                            // and throws the HTTP error after the loop.
                            if (attempt < 5)
                            {
                                LogController.PrintDebug($"[KUCOIN] Public API rate limit hit; retrying in {rateLimitDelay.TotalSeconds:0.#}s ({attempt}/5).");
                                continue;
                            }
                        }
                        else
                        {
                            // Every response other than a 429, whether it succeeded or failed,
                            // pushes the clock forward by at least the standard spacing.
                            ScheduleNextPublicHttpRequest(PublicHttpRequestSpacing);
                        }

                        // A failure status other than 429 is not retried. It leaves the loop and
                        // is reported by the throw at the end of the method.
                        if (!response.IsSuccessStatusCode)
                            break;
                    }
                }
                catch (Exception ex) when (IsTransientPublicHttpException(ex, cancellationToken))
                {
                    // With no response, the delay is pure backoff: attempts 1 to 5 give 6, 12, 24,
                    // 48 and 60 seconds. This wait runs inside the catch, before the finally
                    // releases the semaphore.
                    TimeSpan retryDelay = ResolveKucoinRetryDelay(null, attempt);
                    ScheduleNextPublicHttpRequest(retryDelay);
                    if (attempt < 5)
                    {
                        LogController.PrintDebug($"[KUCOIN] Public API request failed; retrying in {retryDelay.TotalSeconds:0.#}s ({attempt}/5). {ex.Message}");
                        await Task.Delay(retryDelay, cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                    // The original exception is kept as the inner exception, and the URL is added
                    // to the message.
                    throw new InvalidOperationException($"KuCoin public API request failed after 5 attempts for {url}: {ex.Message}", ex);
                }
                finally
                {
                    // This also runs when an attempt ends in continue or throw, so each attempt
                    // releases exactly what it took.
                    PublicHttpSemaphore.Release();
                }

                // Only a success status reaches this point. A body that is not a JSON object makes
                // JObject.Parse throw, and that is not retried.
                JObject parsed = JObject.Parse(lastContent);
                string code = parsed["code"]?.ToString();
                // A body code of 429000 on a success status is treated as a rate limit. The delay
                // uses backoff only, because no response headers are passed. The clock is pushed
                // forward and the wait happens after the semaphore has been released.
                if (string.Equals(code, "429000", StringComparison.OrdinalIgnoreCase))
                {
                    TimeSpan rateLimitDelay = ResolveKucoinRetryDelay(null, attempt);
                    ScheduleNextPublicHttpRequest(rateLimitDelay);
                    // On the fifth attempt there is no retry, and the next check throws a KuCoin
                    // API error that carries code 429000.
                    if (attempt < 5)
                    {
                        LogController.PrintDebug($"[KUCOIN] Public API returned rate-limit code 429000; retrying in {rateLimitDelay.TotalSeconds:0.#}s ({attempt}/5).");
                        await Task.Delay(rateLimitDelay, cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                }
                if (!string.IsNullOrEmpty(code) && code != "200000")
                    throw new InvalidOperationException("KuCoin API error " + code + ": " + lastContent);
                return parsed;
            }

            // This is reached only through the break on a non-success status, which includes a 429
            // on the last attempt.
            throw new InvalidOperationException($"KuCoin HTTP {(int)lastStatusCode} {lastReasonPhrase} for {url}: {lastContent}");
        }

        private static bool IsTransientPublicHttpException(Exception ex, CancellationToken cancellationToken)
        {
            // When the caller has cancelled, nothing counts as transient, so the cancellation
            // exception propagates without retries. A TaskCanceledException without cancellation,
            // such as an HttpClient timeout, is retried.
            if (cancellationToken.IsCancellationRequested)
                return false;
            return ex is HttpRequestException ||
                   ex is System.IO.IOException ||
                   ex is TaskCanceledException;
        }

        /// <summary>
        /// The wait loops because the shared clock can be moved later by other calls while this one
        /// sleeps. It returns only once the scheduled time has passed.
        /// </summary>
        private static async Task WaitForPublicHttpSlot(CancellationToken cancellationToken)
        {
            while (true)
            {
                TimeSpan wait;
                lock (PublicHttpClockLock)
                {
                    wait = _nextPublicHttpRequestUtc - DateTime.UtcNow;
                }

                if (wait <= TimeSpan.Zero)
                    return;

                await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
            }
        }

        private void CacheAndPublishMarketDepth(KucoinMarketType marketType, string symbol, string key, MarketDepthSnapshot snapshot)
        {
            // The reference price quote is applied before the emptiness check, and snapshots
            // without market data are dropped without touching the cache.
            snapshot = ApplyReferencePriceQuote(snapshot, GetReferencePriceQuote(key));
            if (snapshot?.HasMarketData != true)
                return;

            // The per-key lock object is shared with CloseMarketDepthSubscription, so storing a
            // snapshot and clearing the key cannot interleave. ShouldAcceptSnapshot decides
            // against the current snapshot whether the new one replaces it.
            lock (_marketDepthSnapshotLocks.GetOrAdd(key, _ => new object()))
            {
                _marketDepthSnapshots.TryGetValue(key, out MarketDepthSnapshot currentSnapshot);
                if (!KucoinMarketDepthRecoveryPolicy.ShouldAcceptSnapshot(snapshot, currentSnapshot, DateTime.UtcNow))
                    return;

                _marketDepthSnapshots[key] = snapshot;
            }
            // The cache is updated even when no lease exists for the key. Only the event depends
            // on a lease.
            if (!_marketDepthLeases.TryGet(key, out _))
                return;

            // For example, connection "c1", Futures and " xbtusdtm " give "c1:FUTURES:XBTUSDTM".
            // The event arguments still receive the untrimmed symbol.
            string eventKey = $"{ConnectionId}:{marketType.ToString().ToUpperInvariant()}:{symbol.Trim().ToUpperInvariant()}";
            try
            {
                // Subscribers run synchronously outside the snapshot lock. An exception from one
                // is logged and does not reach the caller.
                MarketDepthUpdated?.Invoke(this, new MarketDepthUpdatedEventArgs(
                    ConnectionId,
                    eventKey,
                    marketType.ToString(),
                    symbol,
                    snapshot));
            }
            catch (Exception ex)
            {
                LogController.PrintDebug("[KUCOIN] Market-depth subscriber failed for " + symbol + ": " + ex.Message);
            }
        }

        private void CloseMarketDepthSubscription(string key)
        {
            // TryRemove makes sure a socket id is closed by only one caller, even when closes run
            // concurrently. The same applies to the ticker and instrument sockets.
            if (_marketDepthWebSockets.TryRemove(key, out Guid socketId))
                _webSocketClient?.CloseWebSocketInstance(socketId);
            if (_tickerWebSockets.TryRemove(key, out Guid tickerSocketId))
                _webSocketClient?.CloseWebSocketInstance(tickerSocketId);
            if (_instrumentWebSockets.TryRemove(key, out Guid instrumentSocketId))
                _webSocketClient?.CloseWebSocketInstance(instrumentSocketId);
            _marketDepthSocketDepths.TryRemove(key, out _);
            // The snapshot, ticker quote and reference quote are cleared under the same per-key
            // lock that CacheAndPublishMarketDepth uses. The lock object itself stays in the
            // dictionary.
            lock (_marketDepthSnapshotLocks.GetOrAdd(key, _ => new object()))
            {
                _marketDepthSnapshots.TryRemove(key, out _);
                _tickerQuotes.TryRemove(key, out _);
                _referencePriceQuotes.TryRemove(key, out _);
            }
        }

        private static void ScheduleNextPublicHttpRequest(TimeSpan delay)
        {
            // The delay is clamped to the range from PublicHttpRequestSpacing to
            // PublicHttpMaxRetryDelay before it is scheduled.
            if (delay < PublicHttpRequestSpacing)
                delay = PublicHttpRequestSpacing;
            if (delay > PublicHttpMaxRetryDelay)
                delay = PublicHttpMaxRetryDelay;

            var scheduledUtc = DateTime.UtcNow.Add(delay);
            lock (PublicHttpClockLock)
            {
                // The clock only moves later. If a 429 has set it 30 seconds ahead, a normal
                // response that asks for the standard spacing leaves that wait in place.
                if (scheduledUtc > _nextPublicHttpRequestUtc)
                    _nextPublicHttpRequestUtc = scheduledUtc;
            }
        }

        private static TimeSpan ResolveKucoinRetryDelay(HttpResponseMessage response, int attempt)
        {
            // Called with a null response, the method skips both header branches and goes straight
            // to exponential backoff.
            RetryConditionHeaderValue retryAfter = response?.Headers.RetryAfter;
            // A positive Retry-After delta takes precedence. A zero or negative delta falls
            // through to the date form and then to backoff.
            if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
                return ClampKucoinRetryDelay(delta);

            if (retryAfter?.Date is { } date)
            {
                // A Retry-After date that has already passed gives a non-positive delay and falls
                // through to backoff.
                TimeSpan delay = date - DateTimeOffset.UtcNow;
                if (delay > TimeSpan.Zero)
                    return ClampKucoinRetryDelay(delay);
            }

            // The backoff is 6 × 2^(attempt−1) seconds, capped at 60. For example, attempt 3 gives
            // 24 s and attempt 5 gives min(60, 96) = 60 s. Math.Max keeps attempt 0 or below at 6
            // s. This value skips ClampKucoinRetryDelay.
            double backoffSeconds = Math.Min(60.0, 6.0 * Math.Pow(2.0, Math.Max(0, attempt - 1)));
            return TimeSpan.FromSeconds(backoffSeconds);
        }

        private static TimeSpan ClampKucoinRetryDelay(TimeSpan delay)
        {
            // Delays from headers are raised to at least 2 seconds and cut to
            // PublicHttpMaxRetryDelay.
            if (delay < TimeSpan.FromSeconds(2))
                return TimeSpan.FromSeconds(2);
            return delay > PublicHttpMaxRetryDelay ? PublicHttpMaxRetryDelay : delay;
        }

        private async Task<JObject> GetSignedJson(string url, KucoinMarketType marketType, CancellationToken cancellationToken = default)
        {
            // The rate-limit retries and the single timestamp retry are counted separately, so one
            // call can make up to four requests in total.
            int rateLimitAttempts = 0;
            bool timestampRetried = false;

            while (true)
            {
                // Because of the using declaration, the rate-limit slot is released at the end of
                // each pass, including before a continue. This loop adds no delay of its own
                // between passes.
                using var _ = await _privateRateLimits.EnterAsync(marketType, cancellationToken).ConfigureAwait(false);
                // The timestamp and signature are rebuilt on every pass, so a retry after a
                // timestamp resynchronisation is signed with the corrected time.
                string timestamp = GetRequestTimestamp();
                string signingTarget = GetSigningRequestTarget(url);
                // A new HttpRequestMessage is needed on each pass, because HttpClient does not
                // allow the same request message to be sent twice.
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // A GET is signed with an empty body.
                AddAuthenticationHeaders(request, "GET", signingTarget, timestamp, string.Empty);

                using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                // The payload may be null here, in which case code is null too.
                JObject payload = TryParseObject(content);
                string code = payload?["code"]?.ToString();
                // Every response is reported with its 1-based attempt number, before the code
                // decides whether to succeed, retry or throw.
                _privateRateLimits.Observe(marketType, response, code, rateLimitAttempts + 1);

                // Success needs both an HTTP success status and a body code that is absent or
                // "200000". A successful response whose payload did not parse throws a
                // JsonException.
                if (response.IsSuccessStatusCode &&
                    (string.IsNullOrEmpty(code) || code == "200000"))
                    return payload ?? throw new JsonException("KuCoin returned an empty JSON response.");

                KucoinApiException exception = CreateKucoinApiException(response.StatusCode, response.ReasonPhrase, content);
                // The first two rate-limited responses are retried and the third throws the built
                // exception.
                if (KucoinPrivateRateLimitCoordinator.IsRateLimited(response, code))
                {
                    rateLimitAttempts++;
                    if (rateLimitAttempts < 3)
                        continue;
                    throw exception;
                }

                // At most one retry after a timestamp error is allowed per call. It runs after
                // SynchronizeTimestampOffset.
                if (!timestampRetried && IsTimestampAuthenticationError(exception))
                {
                    timestampRetried = true;
                    await SynchronizeTimestampOffset(cancellationToken).ConfigureAwait(false);
                    continue;
                }

                throw exception;
            }
        }

        private static IReadOnlyList<MarketDepthLevel> ParseDepthLevels(JToken levels, int depth)
        {
            // A missing or non-array side gives an empty list.
            if (!(levels is JArray array))
                return Array.Empty<MarketDepthLevel>();

            return array.OfType<JArray>()
                .Select(row =>
                {
                    // Missing fields default to 0. Rows with a zero or negative price or size are
                    // then filtered out before Take, so the depth limit counts kept levels only.
                    // For example, with depth 2, the rows [100,0], [99,1], [98,2], [97,3] keep 99
                    // and 98.
                    double price = row.Count > 0 ? ToDouble(row[0]) : 0;
                    double size = row.Count > 1 ? ToDouble(row[1]) : 0;
                    // The order count is truncated toward zero by the cast.
                    int orders = row.Count > 2 ? (int)ToDouble(row[2]) : 0;
                    return new MarketDepthLevel(price, size, orders);
                })
                .Where(x => x.Price > 0 && x.Size > 0)
                .Take(depth)
                .ToList();
        }

        /// <summary>
        /// Spot rows are [time s, open, close, high, low, volume]. Futures rows are [time ms, open,
        /// high, low, close, volume]. Rows with fewer than 6 fields or inconsistent OHLC are
        /// skipped. A monthly candle closes one calendar month after it opens, not after a fixed
        /// interval; a candle is closed once its close time has passed (the one under way is not).
        /// </summary>
        private static IEnumerable<IHistoricalCandle> ParseCandles(JObject json, string symbol, KucoinMarketType marketType, TimeSpan interval, bool calendarMonth)
        {
            // A missing or non-array data field gives an empty sequence.
            if (!(json["data"] is JArray data))
                return Enumerable.Empty<IHistoricalCandle>();

            var candles = new List<IHistoricalCandle>();
            // Items in data that are not arrays are skipped.
            foreach (JArray row in data.OfType<JArray>())
            {
                if (row.Count < 6)
                    continue;

                // Futures open times are read as Unix milliseconds and spot open times as Unix
                // seconds.
                DateTime openTime = marketType == KucoinMarketType.Futures
                    ? FromUnixMilliseconds(row[0])
                    : FromUnixSeconds(row[0]);
                double open = ToDouble(row[1]);
                double high;
                double low;
                double close;
                double volume;
                if (marketType == KucoinMarketType.Futures)
                {
                    high = ToDouble(row[2]);
                    low = ToDouble(row[3]);
                    close = ToDouble(row[4]);
                    volume = ToDouble(row[5]);
                }
                else
                {
                    close = ToDouble(row[2]);
                    high = ToDouble(row[3]);
                    low = ToDouble(row[4]);
                    volume = ToDouble(row[5]);
                }

                if (!IsValidOhlc(open, high, low, close))
                    continue;

                // For a month opening at the start of a 28-day month, AddMonths gives a 28-day
                // candle, where the 43200-minute interval would give 30 days.
                DateTime closeTime = calendarMonth ? openTime.AddMonths(1) : openTime.Add(interval);
                candles.Add(new HistoricalCandle
                {
                    Symbol = symbol,
                    Time = openTime,
                    EventTime = openTime,
                    CloseTime = closeTime,
                    Open = open,
                    High = high,
                    Low = low,
                    Close = close,
                    Volume = volume,
                    IsClosed = closeTime <= DateTime.UtcNow
                });
            }

            return candles;
        }

        /// <summary>
        /// All four prices must be positive and finite, and low must be at most open and close,
        /// which must be at most high.
        /// </summary>
        private static bool IsValidOhlc(double open, double high, double low, double close)
        {
            if (!IsPositiveFinite(open) || !IsPositiveFinite(high) || !IsPositiveFinite(low) || !IsPositiveFinite(close))
                return false;

            return high >= open &&
                   high >= close &&
                   high >= low &&
                   low <= open &&
                   low <= close &&
                   low <= high;
        }

        private static bool IsPositiveFinite(double value)
        {
            return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        private string BuildSpotCandleUrl(string symbol, string spotInterval, DateTime start, DateTime end)
        {
            // Spot takes its range in Unix seconds and the interval as a code string. Only the
            // symbol is URL-escaped.
            return _spotBaseUrl + "/api/v1/market/candles?type=" + spotInterval +
                   "&symbol=" + Uri.EscapeDataString(symbol) +
                   "&startAt=" + ToUnixSeconds(start) +
                   "&endAt=" + ToUnixSeconds(end);
        }

        private string BuildFuturesCandleUrl(string symbol, int granularityMinutes, DateTime start, DateTime end)
        {
            // Futures takes its range in Unix milliseconds and the granularity in minutes.
            return _futuresBaseUrl + "/api/v1/kline/query?symbol=" + Uri.EscapeDataString(symbol) +
                   "&granularity=" + granularityMinutes +
                   "&from=" + ToUnixMilliseconds(start) +
                   "&to=" + ToUnixMilliseconds(end);
        }

        private static KucoinMarketType GetMarketType(string exchange)
        {
            return IsFuturesMarketText(exchange) ? KucoinMarketType.Futures : KucoinMarketType.Spot;
        }

        private static KucoinMarketType GetMarketType(Instrument instrument)
        {
            // A null instrument is treated as spot.
            if (instrument == null)
                return KucoinMarketType.Spot;

            // The market words in Exchanges and Type are checked first, then the three symbol
            // fields for futures suffixes. The provider metadata is read only if none of these
            // match.
            if (IsFuturesMarketText(instrument.Exchanges) ||
                IsFuturesMarketText(instrument.Type) ||
                IsKucoinFuturesProviderSymbol(instrument.DpId) ||
                IsKucoinFuturesProviderSymbol(instrument.LocalSymbol) ||
                IsKucoinFuturesProviderSymbol(instrument.Symbol))
                return KucoinMarketType.Futures;

            var metadata = InstrumentMetadataReader.Read(null, instrument.ProviderData);
            // The text GetFirst returns for the keys Type and Market goes through the same word
            // check, and anything else is spot.
            return IsFuturesMarketText(InstrumentMetadataReader.GetFirst(metadata, "Type", "Market"))
                ? KucoinMarketType.Futures
                : KucoinMarketType.Spot;
        }

        private static bool IsFuturesMarketText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            string candidate = value.Trim();
            // The comparison ignores case. FUTURES, FUTURE and FUT must match exactly after
            // trimming, while PERP may appear anywhere, so "perpetual" also counts as futures.
            return candidate.Equals("FUTURES", StringComparison.OrdinalIgnoreCase) ||
                   candidate.Equals("FUTURE", StringComparison.OrdinalIgnoreCase) ||
                   candidate.Equals("FUT", StringComparison.OrdinalIgnoreCase) ||
                   candidate.Contains("PERP", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsKucoinFuturesProviderSymbol(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol))
                return false;
            // Dashes are removed first, so "XBT-USDTM" becomes "XBTUSDTM" and matches the USDTM
            // suffix.
            string normalized = symbol.Trim().Replace("-", string.Empty).ToUpperInvariant();
            return normalized.EndsWith("USDTM", StringComparison.OrdinalIgnoreCase) ||
                   normalized.EndsWith("USDCM", StringComparison.OrdinalIgnoreCase) ||
                   normalized.EndsWith("USDM", StringComparison.OrdinalIgnoreCase) ||
                   IsKucoinDatedFuturesProviderSymbol(normalized);
        }

        private static bool IsKucoinDatedFuturesProviderSymbol(string normalizedSymbol)
        {
            // This needs at least five characters and two final digits. For example, "XBTMH24"
            // passes because '2' and '4' are digits and 'H' is in the letter set, while "BTCUSDT"
            // fails on its last character.
            if (string.IsNullOrWhiteSpace(normalizedSymbol) ||
                normalizedSymbol.Length < 5 ||
                !char.IsDigit(normalizedSymbol[normalizedSymbol.Length - 1]) ||
                !char.IsDigit(normalizedSymbol[normalizedSymbol.Length - 2]))
                return false;

            return Array.IndexOf(new[] { 'F', 'G', 'H', 'J', 'K', 'M', 'N', 'Q', 'U', 'V', 'X', 'Z' },
                normalizedSymbol[normalizedSymbol.Length - 3]) >= 0;
        }

        private static (int Value, string Code) GetKucoinInterval(int value, DataSeriesType type, KucoinMarketType marketType)
        {
            // The two mappings shown are identical. Each rounds a minute or hour value up to the
            // next supported size, and falls back to (1, "1min") above 30 minutes, above 12 hours,
            // or for other types.
            return marketType == KucoinMarketType.Futures
                ? GetKucoinFuturesInterval(value, type)
                : GetKucoinSpotInterval(value, type);
        }

        private static (int Value, string Code) GetKucoinRequestInterval(int value, DataSeriesType type, KucoinMarketType marketType)
        {
            // An exact native size wins. Otherwise minutes fall back to 1 minute and hours to 1
            // hour, so 45 minutes gives (1, "1min") and 3 hours gives (60, "1hour"). The default
            // branch is reached only for types outside the five native ones.
            if (TryGetNativeKucoinInterval(value, type, marketType, out (int Value, string Code) nativeInterval))
                return nativeInterval;

            switch (type)
            {
                case DataSeriesType.Minute:
                    return (1, "1min");
                case DataSeriesType.Hour:
                    return (60, "1hour");
                default:
                    return GetKucoinInterval(value, type, marketType);
            }
        }

        /// <summary>
        /// Live feeds deliberately use a finer base than the series' own interval in three cases:
        /// spot 5 minutes uses 1 minute, spot month uses 1 day, and futures 6 hours uses 1 hour.
        /// The history is asked at the same base and made into the series' bars.
        /// </summary>
        private static (int Value, string Code) GetKucoinLiveInterval(int value, DataSeriesType type, KucoinMarketType marketType)
        {
            if (marketType == KucoinMarketType.Spot && type == DataSeriesType.Minute && value == 5)
                return (1, "1min");
            if (marketType == KucoinMarketType.Spot && type == DataSeriesType.Month)
                return (1440, "1day");
            if (marketType == KucoinMarketType.Futures &&
                type == DataSeriesType.Hour &&
                value == 6)
                return (60, "1hour");
            // Every other combination uses the request mapping, so an exact native size is fetched
            // as it is.
            return GetKucoinRequestInterval(value, type, marketType);
        }

        private static bool TryGetNativeKucoinInterval(int value, DataSeriesType type, KucoinMarketType marketType, out (int Value, string Code) interval)
        {
            // The out value starts as (0, null), so an unmatched minute or hour size returns false
            // through the Value > 0 check. For example, Minute 10 fails.
            interval = default;
            switch (type)
            {
                case DataSeriesType.Minute:
                    interval = value switch
                    {
                        1 => (1, "1min"),
                        3 => (3, "3min"),
                        5 => (5, "5min"),
                        15 => (15, "15min"),
                        30 => (30, "30min"),
                        _ => default
                    };
                    return interval.Value > 0;
                case DataSeriesType.Hour:
                    // Futures 6 hours is never treated as native. GetKucoinRequestInterval
                    // therefore requests 1 hour for it, matching the live base.
                    if (marketType == KucoinMarketType.Futures && value == 6)
                        return false;
                    interval = value switch
                    {
                        1 => (60, "1hour"),
                        2 => (120, "2hour"),
                        4 => (240, "4hour"),
                        6 => (360, "6hour"),
                        8 => (480, "8hour"),
                        12 => (720, "12hour"),
                        _ => default
                    };
                    return interval.Value > 0;
                case DataSeriesType.Day:
                    interval = (1440, "1day");
                    return true;
                case DataSeriesType.Week:
                    interval = (10080, "1week");
                    return true;
                case DataSeriesType.Month:
                    // The month is given as 43200 minutes, which is 30 days. ParseCandles uses
                    // calendar months for close times when asked.
                    interval = (43200, "1month");
                    return true;
                default:
                    return false;
            }
        }

        private static bool RequiresLiveTimeframeAggregation(KucoinLiveDataRequest request)
        {
            // A calendar-month target always needs aggregation. Otherwise the target must be
            // larger than the base and an exact multiple of it: a target of 300 on a base of 60
            // does, while 90 on 60, equal values, or any non-positive value do not.
            if (request?.TargetIsCalendarMonth == true)
                return true;
            if (request == null || request.TargetGranularityMinutes <= 0 || request.GranularityMinutes <= 0 || request.TargetGranularityMinutes == request.GranularityMinutes)
                return false;
            return request.TargetGranularityMinutes > request.GranularityMinutes &&
                   request.TargetGranularityMinutes % request.GranularityMinutes == 0;
        }

        private static (int Value, string Code) GetKucoinSpotInterval(int value, DataSeriesType type)
        {
            switch (type)
            {
                case DataSeriesType.Minute:
                    // For example, 10 minutes rounds up to 15min, 45 minutes falls back to 1min,
                    // and 0 or a negative value maps to 1min.
                    if (value <= 1) return (1, "1min");
                    if (value <= 3) return (3, "3min");
                    if (value <= 5) return (5, "5min");
                    if (value <= 15) return (15, "15min");
                    if (value <= 30) return (30, "30min");
                    return (1, "1min");
                case DataSeriesType.Hour:
                    // For example, 3 hours rounds up to 4hour and 24 hours falls back to (1,
                    // "1min").
                    if (value <= 1) return (60, "1hour");
                    if (value <= 2) return (120, "2hour");
                    if (value <= 4) return (240, "4hour");
                    if (value <= 6) return (360, "6hour");
                    if (value <= 8) return (480, "8hour");
                    if (value <= 12) return (720, "12hour");
                    return (1, "1min");
                case DataSeriesType.Day:
                    return (1440, "1day");
                case DataSeriesType.Week:
                    return (10080, "1week");
                case DataSeriesType.Month:
                    return (43200, "1month");
                default:
                    return (1, "1min");
            }
        }

        private static (int Value, string Code) GetKucoinFuturesInterval(int value, DataSeriesType type)
        {
            switch (type)
            {
                case DataSeriesType.Minute:
                    // For example, 10 minutes rounds up to 15min, 45 minutes falls back to 1min,
                    // and 0 or a negative value maps to 1min.
                    if (value <= 1) return (1, "1min");
                    if (value <= 3) return (3, "3min");
                    if (value <= 5) return (5, "5min");
                    if (value <= 15) return (15, "15min");
                    if (value <= 30) return (30, "30min");
                    return (1, "1min");
                case DataSeriesType.Hour:
                    // For example, 3 hours rounds up to 4hour and 24 hours falls back to (1,
                    // "1min").
                    if (value <= 1) return (60, "1hour");
                    if (value <= 2) return (120, "2hour");
                    if (value <= 4) return (240, "4hour");
                    if (value <= 6) return (360, "6hour");
                    if (value <= 8) return (480, "8hour");
                    if (value <= 12) return (720, "12hour");
                    return (1, "1min");
                case DataSeriesType.Day:
                    return (1440, "1day");
                case DataSeriesType.Week:
                    return (10080, "1week");
                case DataSeriesType.Month:
                    return (43200, "1month");
                default:
                    return (1, "1min");
            }
        }

        private static string GetLiveKey(KucoinLiveDataRequest request)
        {
            // The target falls back to the base granularity, and to 1 when the request is null.
            // For example, Spot, BTC-USDT, base 1 and target 5 give "Spot:BTC-USDT:1:5", and a
            // null request gives ":::1".
            int targetGranularity = request?.TargetGranularityMinutes > 0 ? request.TargetGranularityMinutes : request?.GranularityMinutes ?? 1;
            return request?.MarketType + ":" + request?.Symbol + ":" + request?.GranularityMinutes + ":" + targetGranularity;
        }

        private static TimeSpan ResolveIntervalFromLiveKey(string key)
        {
            string[] parts = key?.Split(':');
            // With three or more parts the second-to-last segment, which is the base granularity,
            // is parsed, so "Spot:BTC-USDT:1:5" gives 1 minute. With fewer parts the last segment
            // is used, and anything unparseable or not positive gives 1 minute.
            if (!int.TryParse(parts != null && parts.Length >= 3 ? parts[parts.Length - 2] : parts?.LastOrDefault(), NumberStyles.Any, CultureInfo.InvariantCulture, out int minutes) || minutes <= 0)
                return TimeSpan.FromMinutes(1);
            return TimeSpan.FromMinutes(minutes);
        }

    }
}
