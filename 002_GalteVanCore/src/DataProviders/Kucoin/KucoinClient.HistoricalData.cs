/*
 * Loads KuCoin historical candles, works out the Spot trading account type and attaches actual
 * per-pair fee rates to instruments. GetHistoricalData first reads daily archive zip files, using
 * a cached object-key index and an on-disk file cache. It then fills whatever the archive did not
 * cover with REST kline pages: fixed windows for Spot, a cursor-driven walk with a request budget
 * for Futures. Finally it clips, normalizes and optionally aggregates the merged candles. Fee
 * rates are fetched in batches of ten for Spot and one symbol at a time for Futures. They are
 * matched to instruments by a "MarketType:Symbol" key and timestamped into _actualFeeRates, which
 * ApplyCachedActualFeeRates reuses until ActualFeeRateCacheLifetime passes. The Spot account type
 * is resolved once behind a semaphore and then read without locking.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace GalteVan.Core.DataProviders.Kucoin;

public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IOrderRoutingCapabilities, IClientOrderReconciliationProvider
{
    /// <summary>
    /// Resolves the Spot account flag once per client and caches it in _usesLegacySpotHfAccount;
    /// true maps to "trade_hf", false to "trade".
    /// </summary>
    private async Task<string> ResolveSpotTradingAccountType()
    {
        // Fast path: once the flag is set, callers skip the semaphore entirely.
        if (_usesLegacySpotHfAccount.HasValue)
            return _usesLegacySpotHfAccount.Value ? "trade_hf" : "trade";

        // Serializes the first lookup so concurrent callers issue a single signed request; the
        // request uses a default token, so this wait and call cannot be cancelled.
        await _spotAccountTypeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again because another caller may have set the flag while this one waited on
            // the gate.
            if (!_usesLegacySpotHfAccount.HasValue)
            {
                var response = await GetSignedJson(_spotBaseUrl + "/api/v1/hf/accounts/opened", KucoinMarketType.Spot, default(CancellationToken)).ConfigureAwait(false);
                // If the request or the parse throws, the flag stays unset, and the next call
                // tries again.
                _usesLegacySpotHfAccount = ParseLegacySpotHfAccountFlag(response);
            }
            return _usesLegacySpotHfAccount.Value ? "trade_hf" : "trade";
        }
        finally
        {
            // Released in finally so a failed lookup does not leave the gate held for every later
            // caller.
            _spotAccountTypeGate.Release();
        }
    }

    /// <summary>
    /// Accepts a JSON boolean or text that bool.TryParse reads, case-insensitively. For example
    /// {"data":"True"} gives true, but {"data":1} throws, because "1" is not a boolean string.
    /// Missing or null data also throws.
    /// </summary>
    internal static bool ParseLegacySpotHfAccountFlag(JObject? response)
    {
        var data = response?["data"];
        if (data is null || data.Type == JTokenType.Null || data.Type == JTokenType.Undefined)
            throw new InvalidDataException("KuCoin did not identify the Spot trading account type.");

        if (data.Type == JTokenType.Boolean)
            return data.Value<bool>();
        if (bool.TryParse(data.ToString(), out var legacy))
            return legacy;

        throw new InvalidDataException("KuCoin returned an invalid Spot trading account type flag.");
    }

    /// <summary>
    /// Picks the smallest positive offset across object rows. For example, offsets 120, 95 and 0
    /// give 95. A null array, no object rows, or no positive offsets gives null.
    /// </summary>
    internal static long? GetFuturesLedgerNextOffset(JArray? rows)
    {
        var offsets = rows?.OfType<JObject>()
            .Select(row => ToLong(row["offset"]))
            .Where(value => value > 0)
            .ToList();

        return offsets is { Count: > 0 } ? offsets.Min() : null;
    }

    private async Task EnrichSpotActualFeeRatesAsync(IReadOnlyList<KucoinInstrument> instruments, CancellationToken cancellationToken)
    {
        // Each signed request carries up to ten symbols, comma-joined and escaped as one query
        // value; 25 instruments take three requests of 10, 10 and 5.
        foreach (var batch in instruments.Chunk(10))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var symbols = string.Join(",", batch.Select(instrument => instrument.Symbol));
                var feeUrl = _spotBaseUrl + "/api/v1/trade-fees?symbols=" + Uri.EscapeDataString(symbols);
                var response = await GetSignedJson(feeUrl, KucoinMarketType.Spot, cancellationToken).ConfigureAwait(false);
                // The whole instrument list is passed, not just the batch; matching by market and
                // symbol means only instruments whose rates came back are changed.
                ApplyActualFeeRates(instruments, KucoinClassicFeeRateParser.ParseSpot(response));
            }
            catch (OperationCanceledException)
            {
                // Cancellation escapes the loop, while any other batch failure is logged and
                // skipped, leaving those instruments with the rates they already had.
                throw;
            }
            catch (Exception ex)
            {
                LogController.PrintDebug("[KUCOIN] Classic spot fee lookup unavailable: " + ex.Message);
            }
        }
    }

    private async Task EnrichFuturesActualFeeRatesAsync(IReadOnlyList<KucoinInstrument> instruments, CancellationToken cancellationToken)
    {
        // One signed request per instrument, sent back to back with no pause between them.
        foreach (var instrument in instruments)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var feeUrl = _futuresBaseUrl + "/api/v1/trade-fees?symbol=" + Uri.EscapeDataString(instrument.Symbol);
                var response = await GetSignedJson(feeUrl, KucoinMarketType.Futures, cancellationToken).ConfigureAwait(false);
                var rate = KucoinClassicFeeRateParser.ParseFutures(response);
                // A null parse result means no usable rate for this symbol, so its instrument is
                // left unchanged.
                if (rate != null)
                    ApplyActualFeeRates(instruments, new[] { rate });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogController.PrintDebug("[KUCOIN] Classic futures fee lookup unavailable for " + instrument.Symbol + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Builds a case-insensitive lookup keyed "MarketType:Symbol"; rates with blank symbols are
    /// dropped, and among duplicates the last one wins.
    /// </summary>
    private void ApplyActualFeeRates(IEnumerable<KucoinInstrument> instruments, IEnumerable<KucoinClassicFeeRate> rates)
    {
        if (instruments == null || rates == null)
            return;

        var rateBySymbol = rates
            .Where(rate => rate != null && !string.IsNullOrWhiteSpace(rate.Symbol))
            .GroupBy(rate => $"{rate.MarketType}:{rate.Symbol}", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);

        foreach (var instrument in instruments)
        {
            if (instrument == null)
                continue;
            // The instrument's Type must format to the same text as the rate's MarketType, or the
            // keys never match and the instrument is skipped.
            if (!rateBySymbol.TryGetValue($"{instrument.Type}:{instrument.Symbol}", out var rate))
                continue;

            instrument.MakerFeeRate = rate.MakerFeeRate;
            instrument.TakerFeeRate = rate.TakerFeeRate;
            instrument.FeeRateSource = "KuCoin Classic account/pair actual fee (/api/v1/trade-fees)";

            // Stores the rate with the current UTC time so ApplyCachedActualFeeRates can reuse it
            // later without another request.
            _actualFeeRates[$"{rate.MarketType}:{rate.Symbol}"] = new KucoinCachedFeeRate(rate, DateTime.UtcNow);
        }
    }

    private void ApplyCachedActualFeeRates(IEnumerable<KucoinInstrument> instruments)
    {
        if (instruments == null)
            return;

        // Entries cached before this cutoff are stale and are evicted lazily when looked up, not
        // by any timer.
        var cutoffUtc = DateTime.UtcNow - ActualFeeRateCacheLifetime;
        foreach (var instrument in instruments.Where(instrument => instrument != null))
        {
            var key = $"{instrument.Type}:{instrument.Symbol}";
            if (!_actualFeeRates.TryGetValue(key, out var cachedRate))
                continue;

            // A stale entry is removed and not applied, so the instrument keeps whatever rates it
            // already had.
            if (cachedRate.CachedAtUtc < cutoffUtc)
            {
                _actualFeeRates.TryRemove(key, out _);
                continue;
            }

            instrument.MakerFeeRate = cachedRate.Rate.MakerFeeRate;
            instrument.TakerFeeRate = cachedRate.Rate.TakerFeeRate;
            instrument.FeeRateSource = "KuCoin Classic account/pair actual fee (/api/v1/trade-fees)";
        }
    }

    private static void SetFeeRateSource(IEnumerable<KucoinInstrument> instruments, string source)
    {
        if (instruments == null)
            return;

        foreach (var instrument in instruments.Where(instrument => instrument != null))
            instrument.FeeRateSource = source;
    }

    /// <summary>
    /// Returns null when the result is not an InstrumentsResponse, and otherwise the first
    /// instrument or null if the list is empty.
    /// </summary>
    public async Task<object?> GetInstrument(IRequest request)
    {
        var response = await GetInstruments(request) as InstrumentsResponse;
        return response?.Instruments.FirstOrDefault();
    }

    public Task<IResponse> FindInstruments(IRequest? request) => GetInstruments(request);

    public async Task<IResponse> GetHistoricalData(IRequest request)
    {
        // A request of another type gets an empty candle list rather than an exception.
        if (request is not KucoinHistoricalDataRequest historicalRequest)
            return new HistoricalDataResponse { Candles = new List<IHistoricalCandle>() };

        var candles = new List<IHistoricalCandle>();
        var start = EnsureUtc(historicalRequest.StartDate);
        var end = EnsureUtc(historicalRequest.EndDate);
        var cancellationToken = historicalRequest.CancellationToken;

        // An empty or inverted range returns no candles and makes no requests.
        if (end <= start)
            return new HistoricalDataResponse { Candles = candles };

        // A granularity of zero or less is treated as one minute.
        var interval = TimeSpan.FromMinutes(Math.Max(1, historicalRequest.GranularityMinutes));
        var maxCandlesPerRequest = historicalRequest.MarketType == KucoinMarketType.Futures
            ? MaxFuturesCandlesPerRequest
            : MaxSpotCandlesPerRequest;
        var loadedArchive = false;

        // Archive files are tried first; REST only covers what they leave out.
        var archiveCandles = await FetchArchiveCandles(historicalRequest, interval, start, end, cancellationToken).ConfigureAwait(false);
        if (archiveCandles.Count > 0)
        {
            loadedArchive = true;
            candles.AddRange(archiveCandles);

            // REST resumes one interval after the newest archive candle, clamped to start. For
            // example, an archive ending 23:59 at one-minute bars resumes at 00:00. If that
            // reaches end, no REST call is made.
            var latestArchiveTime = archiveCandles.Max(candle => EnsureUtc(candle.Time));
            var nextStart = latestArchiveTime.Add(interval);
            if (nextStart < start)
                nextStart = start;
            if (nextStart < end)
                candles.AddRange(await FetchHistoricalRange(historicalRequest, interval, maxCandlesPerRequest, nextStart, end, cancellationToken).ConfigureAwait(false));
        }

        // When the archive gave nothing, REST fetches the whole requested range.
        if (!loadedArchive)
            candles.AddRange(await FetchHistoricalRange(historicalRequest, interval, maxCandlesPerRequest, start, end, cancellationToken).ConfigureAwait(false));

        // The archive and REST results are merged first and then clipped to the range and
        // normalized in one pass; a length KuCoin has no interval (or live feed) for is then made from them.
        candles = NormalizeHistoricalCandles(candles, start, end);
        // BarLength takes precedence; BarMonths aggregates by calendar months with a zero
        // TimeSpan, and with neither set the normalized candles are returned as is.
        if (historicalRequest.BarLength is TimeSpan barLength)
            candles = HistoricalDataManager.Aggregate(candles, barLength).ToList();
        else if (historicalRequest.BarMonths is int barMonths)
            candles = HistoricalDataManager.Aggregate(candles, TimeSpan.Zero, barMonths).ToList();

        return new HistoricalDataResponse { Candles = candles };
    }

    private async Task<List<IHistoricalCandle>> FetchHistoricalRange(
        KucoinHistoricalDataRequest historicalRequest,
        TimeSpan interval,
        int maxCandlesPerRequest,
        DateTime start,
        DateTime end,
        CancellationToken cancellationToken)
    {
        var candles = new List<IHistoricalCandle>();
        if (end <= start)
            return candles;

        if (historicalRequest.MarketType == KucoinMarketType.Futures)
            return await FetchFuturesHistoricalRange(historicalRequest, interval, maxCandlesPerRequest, start, end, cancellationToken).ConfigureAwait(false);

        // Each window spans maxCandlesPerRequest intervals; a 15-minute interval and a limit of
        // 1500 give 22,500 minutes (375 hours) per window.
        var chunk = TimeSpan.FromTicks(interval.Ticks * maxCandlesPerRequest);
        var isFirstChunk = true;
        for (var cursor = start; cursor < end; cursor = cursor.Add(chunk))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Waits 150 ms between consecutive requests, but not before the first.
            if (!isFirstChunk)
                await Task.Delay(150, cancellationToken).ConfigureAwait(false);
            isFirstChunk = false;

            var chunkEnd = cursor.Add(chunk);
            // The last window is clipped to end so no request asks beyond the range.
            if (chunkEnd > end)
                chunkEnd = end;

            // Spot pages are appended as returned; no check is made that a page filled its whole
            // window.
            var page = await FetchHistoricalChunk(historicalRequest, interval, cursor, chunkEnd, cancellationToken).ConfigureAwait(false);
            candles.AddRange(page.Candles);
        }

        return candles;
    }

    private async Task<List<IHistoricalCandle>> FetchFuturesHistoricalRange(
        KucoinHistoricalDataRequest historicalRequest,
        TimeSpan interval,
        int requestHorizonCandles,
        DateTime start,
        DateTime end,
        CancellationToken cancellationToken)
    {
        var candles = new List<IHistoricalCandle>();
        if (end <= start)
            return candles;

        // Multiplied with clamping so a long interval times the candle count cannot overflow
        // TimeSpan.
        var requestHorizon = KucoinFuturesHistoricalPagination.MultiplyClamped(interval, Math.Max(1, requestHorizonCandles));
        var cursor = start;
        // The budget caps the number of page requests, so a provider that advances slowly cannot
        // keep the loop running indefinitely.
        var requestBudget = KucoinFuturesHistoricalPagination.GetRequestBudget(start, end, interval);
        var requestNumber = 1;
        while (cursor < end && requestNumber <= requestBudget)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (requestNumber > 1)
                await Task.Delay(150, cancellationToken).ConfigureAwait(false);

            var plannedEnd = KucoinFuturesHistoricalPagination.AddClamped(cursor, requestHorizon, end);
            var page = await FetchHistoricalChunk(historicalRequest, interval, cursor, plannedEnd, cancellationToken).ConfigureAwait(false);
            candles.AddRange(page.Candles);

            // The next cursor comes from the returned candles and the page's authoritative flag.
            // It may fall short of plannedEnd when the provider returned fewer rows than the
            // window held.
            var nextCursor = KucoinFuturesHistoricalPagination.ResolveNextCursor(cursor, plannedEnd, end, interval, page.IsAuthoritative, page.Candles);
            if (page.Candles.Count > 0 && nextCursor < plannedEnd)
            {
                LogController.PrintDebug($"[KUCOIN] Futures kline page ended before the requested horizon; continuing from provider boundary: {historicalRequest.Symbol} rows={page.Candles.Count}, next={nextCursor:yyyy-MM-dd HH:mm} UTC, plannedEnd={plannedEnd:yyyy-MM-dd HH:mm} UTC.");
            }

            // A cursor that does not move forward would re-request the same window forever, so the
            // loop stops here.
            if (nextCursor <= cursor)
            {
                LogController.PrintDebug($"[KUCOIN] Futures kline pagination stopped because the provider cursor did not advance: {historicalRequest.Symbol} {cursor:yyyy-MM-dd HH:mm} UTC.");
                break;
            }

            cursor = nextCursor;
            requestNumber++;
        }

        // Any exit with the cursor short of end is logged, whether from the budget or from the
        // stall break above.
        if (cursor < end)
            LogController.PrintDebug($"[KUCOIN] Futures kline pagination reached its safety budget before the requested end: {historicalRequest.Symbol} next={cursor:yyyy-MM-dd HH:mm}, end={end:yyyy-MM-dd HH:mm} UTC.");

        return candles;
    }

    private async Task<List<IHistoricalCandle>> FetchArchiveCandles(KucoinHistoricalDataRequest historicalRequest, TimeSpan interval, DateTime start, DateTime end, CancellationToken cancellationToken)
    {
        // The archive is used only when the granularity has an archive interval name and the
        // symbol maps to an archive symbol; otherwise the caller falls back to REST.
        var archiveInterval = GetKucoinArchiveInterval(historicalRequest.GranularityMinutes);
        if (string.IsNullOrWhiteSpace(archiveInterval))
            return new List<IHistoricalCandle>();

        var archiveSymbol = ResolveKucoinArchiveSymbol(historicalRequest.Symbol, historicalRequest.MarketType);
        if (string.IsNullOrWhiteSpace(archiveSymbol))
            return new List<IHistoricalCandle>();

        var dates = EnumerateArchiveDates(start, end).ToList();
        if (dates.Count == 0)
            return new List<IHistoricalCandle>();

        var candles = new List<IHistoricalCandle>();
        var filesFound = 0;
        var filesMissing = 0;
        // The index maps each day to its object key. An empty index means the listing produced
        // nothing, and each day is then tried by a URL built from its date.
        var archiveIndex = await GetKucoinArchiveKlineIndex(historicalRequest.MarketType, archiveSymbol, archiveInterval, cancellationToken).ConfigureAwait(false);
        var hasArchiveIndex = archiveIndex.Count > 0;
        foreach (var date in dates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            archiveIndex.TryGetValue(date.Date, out var archiveKey);
            // With an index present, days it lacks are counted as missing without attempting a
            // download.
            if (hasArchiveIndex && string.IsNullOrWhiteSpace(archiveKey))
            {
                filesMissing++;
                continue;
            }

            var archivePath = await GetOrDownloadKucoinArchiveFile(historicalRequest.MarketType, archiveSymbol, archiveInterval, date, archiveKey, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(archivePath))
            {
                filesMissing++;
                continue;
            }

            filesFound++;
            // The parser receives the requested range and the calendar-month flag along with the
            // file path and interval.
            candles.AddRange(ParseKucoinArchiveKlineZip(
                archivePath,
                historicalRequest.Symbol,
                historicalRequest.MarketType,
                interval,
                historicalRequest.IsCalendarMonth,
                start,
                end));
        }

        if (filesFound > 0)
            LogController.PrintDebug($"[KUCOIN] Loaded {historicalRequest.MarketType} archive klines: {historicalRequest.Symbol}->{archiveSymbol} {archiveInterval}, candles={candles.Count}, files={filesFound}, missing={filesMissing}.");

        // Returned in ascending time order, whatever order the files' rows were in.
        return candles.OrderBy(candle => candle.Time).ToList();
    }

    private async Task<string?> GetOrDownloadKucoinArchiveFile(
        KucoinMarketType marketType,
        string archiveSymbol,
        string archiveInterval,
        DateTime date,
        string? archiveKey,
        CancellationToken cancellationToken)
    {
        // A non-empty cached file is reused with no network call; a zero-length file counts as
        // absent and is downloaded again.
        var cachePath = GetKucoinArchiveCachePath(marketType, archiveSymbol, archiveInterval, date);
        if (File.Exists(cachePath) && new FileInfo(cachePath).Length > 0)
            return cachePath;

        // The listed object key is preferred; without one, the URL is built from market, symbol,
        // interval and date.
        var url = !string.IsNullOrWhiteSpace(archiveKey)
            ? BuildKucoinArchiveUrl(archiveKey)
            : BuildKucoinArchiveKlineUrl(marketType, archiveSymbol, archiveInterval, date);

        try
        {
            using var response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
            // A 404 is an expected gap and returns null silently; the caller counts it as missing.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return null;

            if (!response.IsSuccessStatusCode)
            {
                LogController.PrintDebug($"[KUCOIN] Historical archive file unavailable: {(int)response.StatusCode} {response.ReasonPhrase} {url}");
                return null;
            }

            var directory = Path.GetDirectoryName(cachePath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // Downloads into a .tmp file and then moves it into place, so a partial download never
            // sits at cachePath, where the size check above would reuse it.
            var tempPath = cachePath + ".tmp";
            if (File.Exists(tempPath))
                File.Delete(tempPath);

            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var destination = File.Create(tempPath))
                await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);

            // File.Move without overwrite throws if the target exists, so any existing file is
            // deleted first.
            if (File.Exists(cachePath))
                File.Delete(cachePath);
            File.Move(tempPath, cachePath);

            return File.Exists(cachePath) && new FileInfo(cachePath).Length > 0
                ? cachePath
                : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var tempPath = cachePath + ".tmp";
            if (File.Exists(tempPath))
                File.Delete(tempPath);

            LogController.PrintDebug($"[KUCOIN] Historical archive download failed for {archiveSymbol} {archiveInterval} {date:yyyy-MM-dd}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The index is cached per market|symbol|interval. A per-key semaphore lets only one listing
    /// per key run at a time, and the cache is checked again after the wait.
    /// </summary>
    private async Task<IReadOnlyDictionary<DateTime, string>> GetKucoinArchiveKlineIndex(
        KucoinMarketType marketType,
        string archiveSymbol,
        string archiveInterval,
        CancellationToken cancellationToken)
    {
        var cacheKey = $"{marketType}|{archiveSymbol}|{archiveInterval}";
        if (KucoinArchiveKlineIndexCache.TryGetValue(cacheKey, out var cached))
            return cached;

        var indexLock = KucoinArchiveKlineIndexLocks.GetOrAdd(cacheKey, _ => new SemaphoreSlim(1, 1));
        await indexLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (KucoinArchiveKlineIndexCache.TryGetValue(cacheKey, out cached))
                return cached;

            // Tries the list-type 2 form of the listing first and falls back to the marker-based
            // form when that yields no dated files.
            var filesByDate = await DownloadKucoinArchiveKlineIndex(marketType, archiveSymbol, archiveInterval, useListType2: true, cancellationToken).ConfigureAwait(false);
            if (filesByDate.Count == 0)
                filesByDate = await DownloadKucoinArchiveKlineIndex(marketType, archiveSymbol, archiveInterval, useListType2: false, cancellationToken).ConfigureAwait(false);

            // An empty index is not cached, so later calls retry the listing.
            if (filesByDate.Count > 0)
                KucoinArchiveKlineIndexCache[cacheKey] = filesByDate;

            return filesByDate;
        }
        finally
        {
            indexLock.Release();
        }
    }

    private async Task<IReadOnlyDictionary<DateTime, string>> DownloadKucoinArchiveKlineIndex(
        KucoinMarketType marketType,
        string archiveSymbol,
        string archiveInterval,
        bool useListType2,
        CancellationToken cancellationToken)
    {
        var prefix = BuildKucoinArchiveKlinePrefix(marketType, archiveSymbol, archiveInterval);
        var filesByDate = new Dictionary<DateTime, string>();
        string? marker = null;
        var pages = 0;

        // At most 50 listing pages are read per attempt; a failed page ends the listing with
        // whatever was collected.
        while (pages < 50)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var indexUrl = BuildKucoinArchiveIndexUrl(prefix, marker, useListType2);
            var page = await GetKucoinArchiveIndexPage(indexUrl, cancellationToken).ConfigureAwait(false);
            if (!page.Success)
                break;

            pages++;
            foreach (var key in page.Keys)
            {
                // Keys that do not parse to a date for this symbol and interval are ignored; a
                // later key for the same date replaces the earlier one.
                if (TryParseKucoinArchiveKlineDateFromKey(key, archiveSymbol, archiveInterval, out var date))
                    filesByDate[date] = key;
            }

            if (!page.IsTruncated)
                break;

            // The type 2 listing continues from its continuation token; the marker form uses
            // NextMarker or, failing that, the page's last key.
            marker = useListType2
                ? page.NextContinuationToken
                : page.NextMarker ?? page.Keys.LastOrDefault();
            // A truncated page with no way to continue ends the listing instead of fetching the
            // same page again.
            if (string.IsNullOrWhiteSpace(marker))
                break;
        }

        if (filesByDate.Count > 0)
            LogController.PrintDebug($"[KUCOIN] Historical archive index loaded: {archiveSymbol} {archiveInterval}, files={filesByDate.Count}, pages={pages}.");

        return filesByDate;
    }
}
