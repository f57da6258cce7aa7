/*
 * Builds a local candle history from KuCoin's public daily archive ZIP files and lists which
 * symbols that archive holds. For a build, BuildAsync checks the request and maps the symbol to an
 * archive name and a storage name. For each UTC day it takes the ZIP from a disk cache or
 * downloads and verifies it, then parses kline CSV rows into candles. It merges the candles into
 * per-year or per-day store files and widens the matching HistoricalMetaData row. Symbol listing
 * pages through the bucket's XML index and caches the result. The HTTP client and the symbol cache
 * are static, so every instance shares them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.Storage;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Messages;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataProviders.Kucoin.Archive;

/// <summary>
/// An instance owns a market data store and its folder roots; progress reaches subscribers only
/// through RaiseMessageEvent.
/// </summary>
public sealed class KucoinArchiveDataBuilder
{
    /// <summary>
    /// Used as the provider folder name under the historical root, with or without the "test"
    /// level.
    /// </summary>
    private const string ProviderCode = "Kucoin";

    private static string ArchiveBaseUrl => KucoinClient.ArchiveBaseUrl;
    /// <summary>
    /// The index is read at most 50 pages of up to 1000 keys each; anything beyond that is not
    /// listed.
    /// </summary>
    private const int ArchiveIndexMaxKeys = 1000;
    private const int ArchiveIndexMaxPages = 50;

    /// <summary>
    /// One client serves every instance; GetAsync buffers the whole body by default, so a full
    /// archive download must finish within the 90-second timeout.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(90)
    };

    /// <summary>
    /// Keyed by market, data kind and prefix, ignoring case; nothing in this class removes entries,
    /// so a listing lasts for the process lifetime.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<string>> SymbolIndexCache =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly IMarketDataStore _marketDataStore = MarketDataStoreFactory.CreateDefault();
    private readonly string _historicalRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalteVan", "DB", "HistoricalData");
    /// <summary>
    /// Downloaded ZIPs live in a subfolder of the historical root, apart from the converted candle
    /// files.
    /// </summary>
    private readonly string _archiveRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalteVan", "DB", "HistoricalData", "KucoinArchive");

    public event EventHandler<MessageEventArgs> RaiseMessageEvent;

    /// <summary>
    /// Lists the symbol folder names directly under the market and data kind prefix, following
    /// truncated pages until the server stops or the page cap is hit. Unsupported market and kind
    /// pairs throw before any request is made.
    /// </summary>
    public static async Task<IReadOnlyList<string>> GetAvailableSymbolsAsync(KucoinArchiveMarket market, KucoinArchiveDataKind dataKind, CancellationToken token = default)
    {
        var prefix = BuildArchiveSymbolIndexPrefix(market, dataKind);
        var cacheKey = $"{market}:{dataKind}:{prefix}";
        if (SymbolIndexCache.TryGetValue(cacheKey, out var cachedSymbols))
            return cachedSymbols;

        // A sorted, case-insensitive set merges pages and drops a symbol repeated across a page
        // boundary.
        var symbols = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        string marker = null;

        // If the cap ends the loop while pages remain, the partial list is still returned and
        // cached.
        for (var pages = 0; pages < ArchiveIndexMaxPages; pages++)
        {
            token.ThrowIfCancellationRequested();
            var url = BuildArchiveIndexUrl(prefix, marker);

            using var response = await HttpClient.GetAsync(url, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"KuCoin archive symbol index HTTP {(int)response.StatusCode} {response.ReasonPhrase}");

            var xml = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            var page = ParseArchiveSymbolIndexPage(xml, prefix);

            foreach (var symbol in page.Symbols)
                symbols.Add(symbol);

            if (!page.IsTruncated)
                break;

            // A missing NextMarker falls back to the last folder seen, e.g. prefix
            // "data/spot/daily/klines/" with last symbol "ETHUSDT" gives marker
            // "data/spot/daily/klines/ETHUSDT/".
            marker = page.NextMarker;
            if (string.IsNullOrWhiteSpace(marker))
                marker = page.LastPrefix;

            // Without a marker the next request would repeat the first page, so the loop stops.
            if (string.IsNullOrWhiteSpace(marker))
                break;
        }

        var result = symbols.ToList();
        // Two concurrent first calls may both fetch the index; the later write replaces the
        // earlier list.
        SymbolIndexCache[cacheKey] = result;
        return result;
    }

    /// <summary>
    /// Data > Build KuCoin archive candles: the one-minute klines of the symbol in its market over
    /// the UTC period, stored for the data provider given. The builder's messages and the outcome
    /// go to the log; a failed build is logged and gives null.
    /// </summary>
    public static async Task<KucoinArchiveBuildResult> BuildFromMenuAsync(string symbol, KucoinArchiveMarket market, DateTime periodStartUtc, DateTime periodEndUtc, int dataProviderId, CancellationToken token = default)
    {
        var builder = new KucoinArchiveDataBuilder();
        // Every progress message of this one build goes to the log; the builder is not kept after
        // the call.
        builder.RaiseMessageEvent += (_, args) => LogController.Print($"{args.Message} {args.SubMessage}", false);
        try
        {
            // The menu path always asks for one-minute klines; the caller picks only symbol,
            // market, period and provider.
            var result = await builder.BuildAsync(new KucoinArchiveBuildRequest
            {
                Symbol = symbol,
                Market = market,
                DataKind = KucoinArchiveDataKind.Klines,
                DataSeriesType = DataSeriesType.Minute,
                DataSeriesValue = 1,
                PeriodStartUtc = periodStartUtc,
                PeriodEndUtc = periodEndUtc,
                DataProviderId = dataProviderId
            }, token).ConfigureAwait(false);
            LogController.Print($"KuCoin archive build of {result.CacheSymbol}: {result.CandleCount} candle(s) stored, {result.FilesFound} file(s) found, {result.FilesMissing} missing.", true);
            return result;
        }
        catch (Exception exception)
        {
            // Any exception, cancellation included, ends here, so callers see null rather than an
            // exception.
            LogController.Print($"KuCoin archive build of {symbol} failed: {exception.Message}", true);
            return null;
        }
    }

    /// <summary>
    /// Downloads and parses one archive file per UTC day of the period, then stores the
    /// de-duplicated candles and updates metadata. Only klines produce candles; trades and depth
    /// files are downloaded and counted but not parsed.
    /// </summary>
    public async Task<KucoinArchiveBuildResult> BuildAsync(KucoinArchiveBuildRequest request, CancellationToken token = default)
    {
        // Checking comes before any network or disk work, so a bad interval or market fails fast.
        ValidateRequest(request);

        // The two names differ only for futures BTC pairs: the archive uses "BTC..." in URLs and
        // cache paths, the store and metadata use "XBT...".
        var archiveSymbol = ResolveArchiveSymbol(request.Symbol, request.Market);
        var cacheSymbol = ResolveCacheSymbol(request.Symbol, request.Market);
        // Both end days are included, even when the period ends early in its last day.
        var dates = EnumerateDates(request.PeriodStartUtc, request.PeriodEndUtc).ToList();

        var filesFound = 0;
        var filesMissing = 0;
        var filesDownloaded = 0;
        var allCandles = new List<IHistoricalCandle>();
        // Guards against fetching the same archive key twice within one build.
        var processedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        RaiseMessage("Download KuCoin archive data...", $"{archiveSymbol} {request.DataKind}, {dates.Count:N0} day(s)");

        foreach (var date in dates)
        {
            token.ThrowIfCancellationRequested();

            var key = BuildArchiveKey(request, archiveSymbol, date);
            if (!processedKeys.Add(key))
                continue;

            var (file, downloaded) = await GetOrDownloadArchiveFileAsync(request, archiveSymbol, key, date, token).ConfigureAwait(false);

            // An empty path means the server answered 404 for that day; the day is counted missing
            // and the build carries on.
            if (string.IsNullOrWhiteSpace(file))
            {
                filesMissing++;
                RaiseMessage("KuCoin archive file not found", $"{archiveSymbol} {request.DataKind} {date:yyyy-MM-dd}");
                continue;
            }

            filesFound++;
            if (downloaded)
                filesDownloaded++;

            RaiseMessage("Reading KuCoin archive", $"{filesFound + filesMissing:N0}/{dates.Count:N0} {Path.GetFileName(file)}");

            if (request.DataKind == KucoinArchiveDataKind.Klines)
                allCandles.AddRange(ParseKlineZip(file, cacheSymbol, request.Market, request.DataSeriesType, request.DataSeriesValue, request.PeriodStartUtc, request.PeriodEndUtc));
        }

        // Candles sharing a Time keep the last one read, which comes from the later day's file,
        // then the list is sorted by Time.
        var orderedCandles = allCandles
            .GroupBy(candle => candle.Time)
            .Select(group => group.Last())
            .OrderBy(candle => candle.Time)
            .ToList();

        // With no candles, neither the store nor the metadata is touched.
        if (orderedCandles.Count > 0)
        {
            SaveCandles(request, cacheSymbol, orderedCandles, token);
            await SaveMetadataAsync(request, cacheSymbol, orderedCandles, token).ConfigureAwait(false);
        }

        RaiseMessage("KuCoin archive download complete", $"{orderedCandles.Count:N0} candle(s), {filesFound:N0} file(s) found, {filesMissing:N0} missing");
        // First and last times come from the sorted list and are null when no candle was parsed.
        return new KucoinArchiveBuildResult(orderedCandles.Count, filesFound, filesMissing, filesDownloaded, orderedCandles.FirstOrDefault()?.Time, orderedCandles.LastOrDefault()?.CloseTime, cacheSymbol, archiveSymbol);
    }

    /// <summary>
    /// Returns a valid cached path with false, a freshly downloaded path with true, or null with
    /// false on 404. Any other HTTP failure or an invalid download throws and ends the whole build.
    /// </summary>
    private async Task<(string file, bool downloaded)> GetOrDownloadArchiveFileAsync(KucoinArchiveBuildRequest request, string archiveSymbol, string key, DateTime date, CancellationToken token)
    {
        var path = GetArchiveCachePath(request, archiveSymbol, key, date);
        // A zero-length or unreadable cached ZIP is deleted and fetched again, not trusted.
        if (File.Exists(path) && new FileInfo(path).Length > 0)
        {
            if (TryValidateArchiveZip(path, out _))
                return (path, false);

            File.Delete(path);
        }

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var url = BuildArchiveUrl(key);

        using var response = await HttpClient.GetAsync(url, token).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return (null, false);

        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"KuCoin archive HTTP {(int)response.StatusCode} {response.ReasonPhrase} for {url}");

        // Writing to ".tmp" and moving only after validation keeps a half-written or corrupt file
        // off the cache path; the finally removes the temp file on every failure.
        var tempPath = path + ".tmp";
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
            await using (var destination = File.Create(tempPath))
                await source.CopyToAsync(destination, token).ConfigureAwait(false);

            if (!TryValidateArchiveZip(tempPath, out var validationError))
                throw new InvalidDataException("Downloaded KuCoin archive is invalid: " + validationError);

            // After a successful move the temp file no longer exists, so the finally has nothing
            // to delete.
            File.Move(tempPath, path, overwrite: true);
            return (path, true);
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    /// <summary>
    /// Opens the ZIP and decompresses every non-empty CSV entry to the end, so damaged data fails
    /// here instead of during parsing. Only the three listed exception types become false; others
    /// propagate.
    /// </summary>
    internal static bool TryValidateArchiveZip(string path, out string error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            error = "Archive file does not exist.";
            return false;
        }

        try
        {
            using var stream = File.OpenRead(path);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            // Entries that are empty or not CSV are ignored; at least one non-empty CSV entry is
            // required.
            var csvEntries = archive.Entries
                .Where(entry => entry.Length > 0 && entry.FullName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (csvEntries.Count == 0)
            {
                error = "ZIP contains no non-empty CSV entry.";
                return false;
            }

            foreach (var entry in csvEntries)
            {
                using var entryStream = entry.Open();
                entryStream.CopyTo(Stream.Null);
            }

            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Maps a request and day to the object key in the archive bucket, e.g. spot klines for BTCUSDT
    /// at one minute give "data/spot/daily/klines/BTCUSDT/1m/BTCUSDT-1m-&lt;day&gt;.zip". Trades
    /// and depth exist only for futures; other pairs throw.
    /// </summary>
    private static string BuildArchiveKey(KucoinArchiveBuildRequest request, string archiveSymbol, DateTime date)
    {
        var marketPath = request.Market == KucoinArchiveMarket.Futures ? "futures" : "spot";

        return request.DataKind switch
        {
            KucoinArchiveDataKind.Klines => $"data/{marketPath}/daily/klines/{archiveSymbol}/{GetArchiveInterval(request.DataSeriesType, request.DataSeriesValue)}/{archiveSymbol}-{GetArchiveInterval(request.DataSeriesType, request.DataSeriesValue)}-{date:yyyy-MM-dd}.zip",
            KucoinArchiveDataKind.Trades when request.Market == KucoinArchiveMarket.Futures => $"data/futures/daily/trades/{archiveSymbol}/{archiveSymbol}-trades-{date:yyyy-MM-dd}.zip",
            KucoinArchiveDataKind.Depth when request.Market == KucoinArchiveMarket.Futures => $"data/futures/daily/depth/orderbooklv50/{archiveSymbol}/{archiveSymbol}-orderbooklv50-{date:yyyy-MM-dd}.zip",
            _ => throw new NotSupportedException($"{request.Market} {request.DataKind} archive downloads are not supported yet.")
        };
    }

    /// <summary>
    /// Mirrors the archive layout under the archive root, keeping the key's file name so cached
    /// files match their URL; the default arm names the file from symbol and day instead.
    /// </summary>
    private string GetArchiveCachePath(KucoinArchiveBuildRequest request, string archiveSymbol, string key, DateTime date)
    {
        var marketPath = request.Market == KucoinArchiveMarket.Futures ? "futures" : "spot";
        return request.DataKind switch
        {
            KucoinArchiveDataKind.Klines => Path.Combine(_archiveRoot, marketPath, "klines", archiveSymbol, GetArchiveInterval(request.DataSeriesType, request.DataSeriesValue), Path.GetFileName(key)),
            KucoinArchiveDataKind.Trades => Path.Combine(_archiveRoot, marketPath, "trades", archiveSymbol, Path.GetFileName(key)),
            KucoinArchiveDataKind.Depth => Path.Combine(_archiveRoot, marketPath, "depth", "orderbooklv50", archiveSymbol, Path.GetFileName(key)),
            _ => Path.Combine(_archiveRoot, marketPath, request.DataKind.ToString().ToLowerInvariant(), archiveSymbol, $"{archiveSymbol}-{date:yyyy-MM-dd}.zip")
        };
    }

    private static string BuildArchiveUrl(string key)
    {
        // Escaping the whole key and then restoring "%2F" keeps slashes as path separators while
        // other reserved characters stay encoded.
        return $"{ArchiveBaseUrl}/{Uri.EscapeDataString(key).Replace("%2F", "/")}";
    }

    private static string BuildArchiveIndexUrl(string prefix, string marker)
    {
        // With delimiter "/", the listing returns one CommonPrefixes entry per symbol folder
        // instead of every daily file.
        var query = $"prefix={Uri.EscapeDataString(prefix)}&delimiter=%2F&max-keys={ArchiveIndexMaxKeys}";
        if (!string.IsNullOrWhiteSpace(marker))
            query += "&marker=" + Uri.EscapeDataString(marker);

        return $"{ArchiveBaseUrl}/?{query}";
    }

    /// <summary>
    /// Must match the folders BuildArchiveKey writes into, since symbols are read from the names
    /// one level below this prefix.
    /// </summary>
    private static string BuildArchiveSymbolIndexPrefix(KucoinArchiveMarket market, KucoinArchiveDataKind dataKind)
    {
        var marketPath = market == KucoinArchiveMarket.Futures ? "futures" : "spot";

        return dataKind switch
        {
            KucoinArchiveDataKind.Klines => $"data/{marketPath}/daily/klines/",
            KucoinArchiveDataKind.Trades when market == KucoinArchiveMarket.Futures => "data/futures/daily/trades/",
            KucoinArchiveDataKind.Depth when market == KucoinArchiveMarket.Futures => "data/futures/daily/depth/orderbooklv50/",
            _ => throw new NotSupportedException($"{market} {dataKind} archive symbols are not available.")
        };
    }

    /// <summary>
    /// Matching on local names ignores the XML namespace of the listing document. LastPrefix is
    /// rebuilt from the alphabetically last symbol so paging can continue without NextMarker.
    /// </summary>
    private static ArchiveSymbolIndexPage ParseArchiveSymbolIndexPage(string xml, string prefix)
    {
        var doc = XDocument.Parse(xml);

        var symbols = doc.Descendants()
            .Where(element => element.Name.LocalName == "CommonPrefixes")
            .SelectMany(element => element.Elements().Where(child => child.Name.LocalName == "Prefix"))
            .Select(element => ExtractSymbolFromPrefix(element.Value, prefix))
            .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(symbol => symbol, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var isTruncatedText = doc.Descendants()
            .FirstOrDefault(element => element.Name.LocalName == "IsTruncated")?.Value;

        var nextMarker = doc.Descendants()
            .FirstOrDefault(element => element.Name.LocalName == "NextMarker")?.Value;

        return new ArchiveSymbolIndexPage(
            symbols,
            string.Equals(isTruncatedText, "true", StringComparison.OrdinalIgnoreCase),
            nextMarker,
            symbols.Count > 0 ? prefix + symbols[^1] + "/" : null);
    }

    /// <summary>
    /// Returns the single folder name below the parent in upper case, e.g.
    /// "data/spot/daily/klines/btcusdt/" gives "BTCUSDT"; deeper paths or names outside the parent
    /// give null.
    /// </summary>
    private static string ExtractSymbolFromPrefix(string value, string parentPrefix)
    {
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(parentPrefix))
            return null;

        if (!value.StartsWith(parentPrefix, StringComparison.OrdinalIgnoreCase))
            return null;

        var symbol = value[parentPrefix.Length..].Trim('/');
        if (string.IsNullOrWhiteSpace(symbol) || symbol.Contains('/'))
            return null;

        return symbol.Trim().ToUpperInvariant();
    }

    private sealed record ArchiveSymbolIndexPage(
        IReadOnlyList<string> Symbols,
        bool IsTruncated,
        string NextMarker,
        string LastPrefix);

    /// <summary>
    /// Reads every CSV entry of the ZIP line by line and keeps the rows that parse and fall inside
    /// the period; the series interval is used only to set each candle's close time.
    /// </summary>
    private static IEnumerable<IHistoricalCandle> ParseKlineZip(string archiveFile, string cacheSymbol, KucoinArchiveMarket market, DataSeriesType dataSeriesType, int dataSeriesValue, DateTime startUtc, DateTime endUtc)
    {
        var candles = new List<IHistoricalCandle>();
        var interval = GetInterval(dataSeriesType, dataSeriesValue);

        using var stream = File.OpenRead(archiveFile);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

        foreach (var entry in archive.Entries)
        {
            if (!entry.FullName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                continue;

            using var entryStream = entry.Open();
            using var reader = new StreamReader(entryStream);

            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();
                if (TryParseKline(line, cacheSymbol, market, interval, startUtc, endUtc, out var candle))
                    candles.Add(candle);
            }
        }

        return candles;
    }

    private static bool TryParseKline(string line, string cacheSymbol, KucoinArchiveMarket market, TimeSpan interval, DateTime startUtc, DateTime endUtc, out IHistoricalCandle candle)
    {
        candle = null;
        // Blank lines and a header beginning with "time," are skipped.
        if (string.IsNullOrWhiteSpace(line) || line.StartsWith("time,", StringComparison.OrdinalIgnoreCase))
            return false;

        var cells = line.Split(',');
        // A row needs at least six cells and a whole-number first cell for the timestamp.
        if (cells.Length < 6 || !long.TryParse(cells[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var timeValue))
            return false;

        // Column order differs by market: spot rows are time, open, close, high, low, volume;
        // futures rows are time, open, high, low, close, volume.
        var spotOhlc = market == KucoinArchiveMarket.Spot;
        var open = cells[1];
        var high = market == KucoinArchiveMarket.Spot ? cells[3] : cells[2];
        var low = spotOhlc ? cells[4] : cells[3];
        var close = spotOhlc ? cells[2] : cells[4];
        var volume = cells[5];

        if (!TryParseDouble(open, out var openValue) ||
            !TryParseDouble(high, out var highValue) ||
            !TryParseDouble(low, out var lowValue) ||
            !TryParseDouble(close, out var closeValue) ||
            !TryParseDouble(volume, out var volumeValue))
        {
            return false;
        }

        // A non-positive price rejects the row, while zero volume is accepted.
        if (openValue <= 0 || highValue <= 0 || lowValue <= 0 || closeValue <= 0)
            return false;

        // Values of at least 100000000000 are read as milliseconds, smaller ones as seconds; a
        // 13-digit value is therefore milliseconds and a 10-digit one seconds.
        var candleTime = timeValue >= 100000000000
            ? DateTimeOffset.FromUnixTimeMilliseconds(timeValue).UtcDateTime
            : DateTimeOffset.FromUnixTimeSeconds(timeValue).UtcDateTime;

        // Both bounds are inclusive, so rows of the first and last day outside the requested hours
        // are dropped.
        if (candleTime < startUtc || candleTime > endUtc)
            return false;

        // Fields the archive row lacks are filled in: VWAP takes the close, Count is 1 and the
        // candle is marked closed.
        candle = new HistoricalCandle
        {
            Symbol = cacheSymbol,
            Time = candleTime,
            EventTime = candleTime,
            CloseTime = candleTime.Add(interval),
            Sequence = "KuCoinArchive",
            Open = openValue,
            High = highValue,
            Low = lowValue,
            Close = closeValue,
            Volume = volumeValue,
            VWAP = closeValue,
            Count = 1,
            IsClosed = true,
            Origin = Chart.Interfaces.CandleOrigin.Downloaded
        };

        return true;
    }

    /// <summary>
    /// Writes candles under provider, timeframe and symbol folders, one file per UTC year for
    /// minute, hour and day series and one per day otherwise. A file that already exists is merged
    /// with the new candles rather than replaced.
    /// </summary>
    private void SaveCandles(KucoinArchiveBuildRequest request, string cacheSymbol, IReadOnlyCollection<IHistoricalCandle> candles, CancellationToken token)
    {
        var providerPath = request.IsTestMode ? Path.Combine(_historicalRoot, "test", ProviderCode) : Path.Combine(_historicalRoot, ProviderCode);
        var basePath = Path.Combine(providerPath, GetTimeframePath(request.DataSeriesType, request.DataSeriesValue), ReplaceSpecialSymbols(cacheSymbol));
        Directory.CreateDirectory(basePath);

        var filesByKey = request.DataSeriesType is DataSeriesType.Minute or DataSeriesType.Hour or DataSeriesType.Day
            ? candles
                .GroupBy(candle =>
                {
                    var time = candle.Time;
                    return time.ToUniversalTime().Year;
                })
                .Select(group => (key: $"{group.Key}0101", data: group.OrderBy(c => c.Time).ToList()))
            : candles
                .GroupBy(candle =>
                {
                    var time = candle.Time;
                    return time.ToUniversalTime().Date;
                })
                .Select(group => (key: group.Key.ToString("yyyyMMdd", CultureInfo.InvariantCulture), data: group.OrderBy(c => c.Time).ToList()));

        foreach (var file in filesByKey)
        {
            token.ThrowIfCancellationRequested();
            var dataFile = Path.Combine(basePath, file.key);
            // Passed to the store with the path; it combines symbol, series and file name.
            var cacheKey = $"{cacheSymbol}-{request.DataSeriesType}-{request.DataSeriesValue}-{file.key}";
            var mergedData = file.data;

            if (_marketDataStore.Exists(dataFile))
            {
                var existing = _marketDataStore.Read(dataFile, cacheKey);
                // New candles follow the stored ones in the sequence, so on equal Time the newly
                // parsed candle wins; null entries from the store are dropped.
                mergedData = existing
                    .Concat(file.data)
                    .Where(candle => candle != null)
                    .GroupBy(candle => candle.Time)
                    .Select(candleGroup => candleGroup.Last())
                    .OrderBy(candle => candle.Time)
                    .ToList();
            }

            _marketDataStore.Write(dataFile, mergedData, cacheKey);
        }
    }

    /// <summary>
    /// Finds the candle metadata row matching symbol, provider, series and test flag, creating it
    /// if absent. An existing row's period only widens to cover the new candles; it never shrinks.
    /// </summary>
    private static async Task SaveMetadataAsync(KucoinArchiveBuildRequest request, string cacheSymbol, IReadOnlyCollection<IHistoricalCandle> candles, CancellationToken token)
    {
        var periodStart = candles.Min(candle => candle.Time.ToUniversalTime());
        var periodEnd = candles.Max(candle => candle.CloseTime.ToUniversalTime());

        // The shared session semaphore serialises database work; the finally releases it even when
        // saving fails.
        await Session.DbSemaphoreSlim.WaitAsync(token).ConfigureAwait(false);
        try
        {
            using var context = Session.Instance.DbContextFactory.GetContext();

            var metadata = context.HistoricalMetaDatas.FirstOrDefault(item =>
                item.Symbol == cacheSymbol &&
                item.DataType == "Candle" &&
                item.DataProviderId == request.DataProviderId &&
                item.DataSeriesValue == request.DataSeriesValue &&
                item.DataSeriesType == request.DataSeriesType.ToString() &&
                item.IsTest == request.IsTestMode);

            if (metadata == null)
            {
                metadata = new HistoricalMetaData
                {
                    Symbol = cacheSymbol,
                    DataType = "Candle",
                    DataProviderId = request.DataProviderId,
                    DataSeriesType = request.DataSeriesType.ToString(),
                    DataSeriesValue = request.DataSeriesValue,
                    PeriodStart = periodStart,
                    PeriodEnd = periodEnd,
                    IsTest = request.IsTestMode
                };
                context.HistoricalMetaDatas.Add(metadata);
            }
            else
            {
                if (periodStart < metadata.PeriodStart)
                    metadata.PeriodStart = periodStart;
                if (periodEnd > metadata.PeriodEnd)
                    metadata.PeriodEnd = periodEnd;
            }

            await context.SaveChangesAsync(token).ConfigureAwait(false);
        }
        finally
        {
            Session.DbSemaphoreSlim.Release(1);
        }
    }

    /// <summary>
    /// Yields each UTC calendar day from the start's date to the end's date; SpecifyKind only
    /// relabels the kind and does not convert local times. A period from 23:00 on day D to 01:00
    /// the next day yields two days.
    /// </summary>
    private static IEnumerable<DateTime> EnumerateDates(DateTime startUtc, DateTime endUtc)
    {
        var current = DateTime.SpecifyKind(startUtc, DateTimeKind.Utc).Date;
        var end = DateTime.SpecifyKind(endUtc, DateTimeKind.Utc).Date;

        while (current <= end)
        {
            yield return current;
            current = current.AddDays(1);
        }
    }

    private static TimeSpan GetInterval(DataSeriesType dataSeriesType, int value)
    {
        // Values below 1 are raised to 1, so Minute with 0 means one minute.
        value = Math.Max(1, value);
        return dataSeriesType switch
        {
            DataSeriesType.Minute => TimeSpan.FromMinutes(value),
            DataSeriesType.Hour => TimeSpan.FromHours(value),
            DataSeriesType.Day => TimeSpan.FromDays(value),
            _ => throw new NotSupportedException($"KuCoin archive builder does not support {dataSeriesType}.")
        };
    }

    /// <summary>
    /// Gives the interval segment of archive names, e.g. Minute 5 gives "5m"; Day always gives "1d"
    /// whatever the value. Other series types throw, which ValidateRequest relies on.
    /// </summary>
    private static string GetArchiveInterval(DataSeriesType dataSeriesType, int value)
    {
        value = Math.Max(1, value);
        return dataSeriesType switch
        {
            DataSeriesType.Minute => $"{value}m",
            DataSeriesType.Hour => $"{value}h",
            DataSeriesType.Day => "1d",
            _ => throw new NotSupportedException($"KuCoin archive builder does not support {dataSeriesType}.")
        };
    }

    /// <summary>
    /// Storage folder for a series, e.g. Hour 4 gives "hour/4"; Day ignores the value.
    /// </summary>
    private static string GetTimeframePath(DataSeriesType type, int value)
    {
        return type switch
        {
            DataSeriesType.Minute => value == 1 ? Path.Combine("minute", "1") : Path.Combine("minute", value.ToString(CultureInfo.InvariantCulture)),
            DataSeriesType.Hour => value == 1 ? Path.Combine("hour", "1") : Path.Combine("hour", value.ToString(CultureInfo.InvariantCulture)),
            DataSeriesType.Day => "day",
            _ => type.ToString().ToLowerInvariant()
        };
    }

    /// <summary>
    /// Maps user input to the archive's symbol name. Futures: "BTC", "XBT" or "BTCUSDT" give
    /// "BTCUSDTM"; a leading "XBT" becomes "BTC"; "M" is appended unless already present, so
    /// "XBT-USDT" gives "BTCUSDTM". Spot: "BTC" gives "BTCUSDT" and "eth-usdt" gives "ETHUSDT".
    /// </summary>
    private static string ResolveArchiveSymbol(string symbol, KucoinArchiveMarket market)
    {
        var compact = NormalizeCompactSymbol(symbol);
        if (market == KucoinArchiveMarket.Futures)
        {
            if (string.Equals(compact, "BTC", StringComparison.OrdinalIgnoreCase) || string.Equals(compact, "XBT", StringComparison.OrdinalIgnoreCase) || string.Equals(compact, "BTCUSDT", StringComparison.OrdinalIgnoreCase))
                return "BTCUSDTM";

            if (compact.StartsWith("XBT", StringComparison.OrdinalIgnoreCase))
                compact = "BTC" + compact[3..];

            return compact.EndsWith("M", StringComparison.OrdinalIgnoreCase) ? compact : compact + "M";
        }

        return string.Equals(compact, "BTC", StringComparison.OrdinalIgnoreCase) ? "BTCUSDT" : compact;
    }

    /// <summary>
    /// Futures symbols starting with "BTC" are stored with "XBT" instead, e.g. "BTCUSDTM" becomes
    /// "XBTUSDTM"; other symbols keep the archive name.
    /// </summary>
    private static string ResolveCacheSymbol(string symbol, KucoinArchiveMarket market)
    {
        var archiveSymbol = ResolveArchiveSymbol(symbol, market);
        if (market == KucoinArchiveMarket.Futures && archiveSymbol.StartsWith("BTC", StringComparison.OrdinalIgnoreCase))
            return "XBT" + archiveSymbol[3..];

        return archiveSymbol;
    }

    private static string NormalizeCompactSymbol(string symbol)
    {
        // Null becomes empty; dashes, slashes and underscores are removed and the result is
        // upper-cased.
        return (symbol ?? string.Empty)
            .Trim()
            .Replace("-", string.Empty)
            .Replace("/", string.Empty)
            .Replace("_", string.Empty)
            .ToUpperInvariant();
    }

    private static bool TryParseDouble(string value, out double result)
    {
        // NumberStyles.Any with the invariant culture also accepts signs, exponents and thousands
        // separators.
        return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result);
    }

    private static string ReplaceSpecialSymbols(string value)
    {
        // Slash and colon are swapped for characters that can appear in a folder name.
        return value.Replace('/', '@').Replace(':', '#');
    }

    /// <summary>
    /// Rejects a null request, an empty symbol, an end not after the start, a provider id not above
    /// zero, and spot requests other than klines.
    /// </summary>
    private static void ValidateRequest(KucoinArchiveBuildRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.Symbol)) throw new ArgumentException("Symbol is required.", nameof(request));
        if (request.PeriodEndUtc <= request.PeriodStartUtc) throw new ArgumentException("End date must be later than start date.", nameof(request));
        if (request.DataProviderId <= 0) throw new ArgumentException("KuCoin data provider id is required.", nameof(request));
        if (request.DataKind != KucoinArchiveDataKind.Klines && request.Market != KucoinArchiveMarket.Futures)
            throw new NotSupportedException("KuCoin spot archive download currently supports klines only.");

        // Called only for its exception: an unsupported series type throws here instead of after
        // downloads begin.
        if (request.DataKind == KucoinArchiveDataKind.Klines)
            GetArchiveInterval(request.DataSeriesType, request.DataSeriesValue);
    }

    private void RaiseMessage(string message, string subMessage)
    {
        // Nothing happens when there are no subscribers.
        RaiseMessageEvent?.Invoke(this, new MessageEventArgs(message, subMessage));
    }
}
