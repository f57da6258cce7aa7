/*
 * Builds OHLC candles from hourly order-book archive files in an S3 requester-pays bucket, then
 * stores them through the market data store and records a metadata row in the database.
 * BuildCandlesAsync walks each UTC hour of the requested period and resolves that hour's object
 * key with HEAD probes and a bucket listing. It streams the object, unpacks its LZ4 frame into
 * text lines, parses each JSON line into a timestamped price, and folds that price into a per-bar
 * builder keyed by bar start. Finished bars that lie wholly inside the period are merged into year
 * or day files, and the metadata period is widened to cover them. Every HTTP request carries the
 * requester-pays header, and it also carries an AWS Signature Version 4 Authorization header when
 * credentials can be loaded.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Hyperliquid.Models.Response;
using GalteVan.Core.DataProviders.Storage;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Messages;
using GalteVan.DB.DAL;
using GalteVan.Model.Model;
using Microsoft.EntityFrameworkCore;

namespace GalteVan.Core.DataProviders.Hyperliquid.Archive;

/// <summary>
/// Each instance holds its own store and root folder. The HTTP client and the archive address are
/// static, so every instance shares them, and a change to ArchiveBaseUrl is seen by the next
/// request of any build.
/// </summary>
public sealed class HyperliquidArchiveCandleBuilder
{
    /// <summary>
    /// Folder name under the historical-data root that SaveCandles writes into.
    /// </summary>
    private const string ProviderCode = "Hyperliquid";
    /// <summary>
    /// The archive bucket's address, without a trailing slash; another S3-style server (listing,
    /// HEAD and GET of the same keys) can stand in for it.
    /// </summary>
    public static string ArchiveBaseUrl { get; set; } = "https://hyperliquid-archive.s3.amazonaws.com";
    /// <summary>
    /// One client is shared by all archive requests. The timeout bounds each SendAsync call;
    /// reading the snapshot body happens after SendAsync has returned.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(60)
    };

    /// <summary>
    /// SaveCandles uses Exists, Read and Write on this store to merge with and replace candle
    /// files.
    /// </summary>
    private readonly IMarketDataStore _marketDataStore = MarketDataStoreFactory.CreateDefault();
    /// <summary>
    /// Root of the candle files under the user's Documents folder. SaveCandles adds a test
    /// subfolder when the request is in test mode.
    /// </summary>
    private readonly string _historicalRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalteVan", "DB", "HistoricalData");

    /// <summary>
    /// Progress and status text raised during a build. BuildFromMenuAsync forwards it to the log.
    /// </summary>
    public event EventHandler<MessageEventArgs>? RaiseMessageEvent;

    /// <summary>
    /// Sends a HEAD request for one known object. A 403 surfaces as the credentials exception from
    /// ArchiveObjectExistsAsync, and any other non-success status surfaces as the exception below.
    /// </summary>
    public async Task TestArchiveAccessAsync(CancellationToken token = default)
    {
        if (!await ArchiveObjectExistsAsync("market_data/20230916/9/l2Book/SOL.lz4", token).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Hyperliquid archive access test did not find the expected sample archive object.");
        }
    }

    /// <summary>
    /// Data > Build Hyperliquid archive candles: one-minute mid-price candles of the symbol over
    /// the UTC period, stored for the data provider given. The builder's messages and the outcome
    /// go to the log; a failed build is logged and gives null.
    /// </summary>
    public static async Task<HyperliquidArchiveBuildResult?> BuildFromMenuAsync(string symbol, DateTime periodStartUtc, DateTime periodEndUtc, int dataProviderId, CancellationToken token = default)
    {
        // A new builder is created per call, so the handler attached below only receives this
        // build's messages.
        var builder = new HyperliquidArchiveCandleBuilder();
        builder.RaiseMessageEvent += (_, args) => LogController.Print($"{args.Message} {args.SubMessage}", false);
        try
        {
            // The menu build is fixed to one-minute bars.
            var result = await builder.BuildCandlesAsync(new HyperliquidArchiveBuildRequest
            {
                Symbol = symbol,
                DataSeriesType = DataSeriesType.Minute,
                DataSeriesValue = 1,
                PeriodStartUtc = periodStartUtc,
                PeriodEndUtc = periodEndUtc,
                DataProviderId = dataProviderId
            }, token).ConfigureAwait(false);
            LogController.Print($"Hyperliquid archive build of {symbol}: {result.CandleCount} candle(s) stored from {result.SnapshotCount} snapshot(s), {result.FilesFound} file(s) found, {result.FilesMissing} missing.", true);
            return result;
        }
        catch (Exception exception)
        {
            // Any exception, including cancellation and the missing-credentials error, is logged
            // with its message and turned into a null result instead of being rethrown.
            LogController.Print($"Hyperliquid archive build of {symbol} failed: {exception.Message}", true);
            return null;
        }
    }

    /// <summary>
    /// All bars are aggregated in memory for the whole period before anything is written. A
    /// cancellation or failure while reading therefore leaves stored files and metadata as they
    /// were.
    /// </summary>
    public async Task<HyperliquidArchiveBuildResult> BuildCandlesAsync(HyperliquidArchiveBuildRequest request, CancellationToken token = default)
    {
        // Throws before any network call on a null request, a blank symbol, an end that is not
        // after the start, a non-positive provider id or an unsupported series type.
        ValidateRequest(request);

        var interval = GetInterval(request.DataSeriesType, request.DataSeriesValue);
        // Holds one builder per bar start. Snapshots from different hour files that fall in the
        // same bar reach the same builder, so bars longer than an hour are assembled across files.
        var candlesByStart = new Dictionary<DateTime, ArchiveCandleBuilder>();
        var filesFound = 0;
        var filesMissing = 0;
        var snapshotsRead = 0;
        // Example: a period from 10:30 to 12:15 gives the hours 10:00, 11:00 and 12:00. The last
        // hour is included because snapshots up to PeriodEndUtc can sit in it.
        var hours = EnumerateHours(request.PeriodStartUtc, request.PeriodEndUtc).ToList();

        RaiseMessage("Build Hyperliquid archive candles...", $"{request.Symbol} {request.DataSeriesValue} {request.DataSeriesType}, {hours.Count:N0} archive hours");

        for (var i = 0; i < hours.Count; i++)
        {
            token.ThrowIfCancellationRequested();

            var hour = hours[i];
            // Tries several key spellings before giving up. A null result means no object was
            // found for this hour.
            var uri = await ResolveArchiveObjectUriAsync(request.Symbol, hour, token).ConfigureAwait(false);
            if (uri == null)
            {
                filesMissing++;
                // Only missing hours whose index is a multiple of 24 are reported, so a long gap
                // is logged about once per day rather than once per hour.
                if (i % 24 == 0)
                {
                    RaiseMessage("Hyperliquid archive file not found", $"{request.Symbol} {hour:yyyy-MM-dd HH}:00 UTC");
                }
                continue;
            }

            filesFound++;
            RaiseMessage("Reading Hyperliquid archive", $"{i + 1:N0}/{hours.Count:N0} {hour:yyyy-MM-dd HH}:00 UTC");

            // Snapshots arrive while the file is still being decompressed block by block.
            await foreach (var snapshot in ReadArchiveSnapshotsAsync(uri, request.Symbol, token).ConfigureAwait(false))
            {
                // Both bounds are inclusive. The first and last hour files can hold snapshots
                // outside the period, and this check drops them.
                if (snapshot.TimeUtc < request.PeriodStartUtc || snapshot.TimeUtc > request.PeriodEndUtc)
                {
                    continue;
                }

                // Example with one-minute bars: a snapshot at 10:07:42.5 goes to the bar starting
                // at 10:07:00.
                var candleStart = FloorToInterval(snapshot.TimeUtc, request.DataSeriesType, request.DataSeriesValue);
                if (!candlesByStart.TryGetValue(candleStart, out var builder))
                {
                    builder = new ArchiveCandleBuilder(request.Symbol, candleStart, interval);
                    candlesByStart[candleStart] = builder;
                }

                // Prices are added in the order they are read, hour file by hour file. Open and
                // close are therefore the first and last prices read, not the earliest and latest
                // by timestamp.
                builder.Add(snapshot.Price);
                snapshotsRead++;
            }
        }

        // A bar's start can fall before PeriodStartUtc, or its close after PeriodEndUtc, when the
        // period is not on bar boundaries; such bars are dropped, so a partial first or last bar
        // is never written.
        var candles = candlesByStart.Values
            .Select(builder => builder.ToCandle())
            .Where(candle => candle.Time >= request.PeriodStartUtc && candle.CloseTime <= request.PeriodEndUtc)
            .OrderBy(candle => candle.Time)
            .Cast<IHistoricalCandle>()
            .ToList();

        // When no bar survives, for example because every hour was missing, no file is written and
        // no metadata row is touched.
        if (candles.Count > 0)
        {
            // Runs before the metadata update, so if writing a file throws, the recorded period is
            // not extended.
            SaveCandles(request, candles, token);
            await SaveMetadataAsync(request, candles, token).ConfigureAwait(false);
        }

        RaiseMessage("Hyperliquid archive candle build complete", $"{candles.Count:N0} candles, {snapshotsRead:N0} snapshots, {filesFound:N0} files read, {filesMissing:N0} missing");

        // The first start and last close come from the time-sorted list. Both are null when no
        // candle was built.
        return new HyperliquidArchiveBuildResult(candles.Count, snapshotsRead, filesFound, filesMissing, candles.FirstOrDefault()?.Time, candles.LastOrDefault()?.CloseTime);
    }

    /// <summary>
    /// Tries the compact date form, then the dashed one. Within each date form it tries the
    /// unpadded hour, then the two-digit hour, and for each combination it sends a HEAD on the
    /// exact key and then lists the prefix. The first hit wins. Example: for hour 9 the unpadded
    /// form probes .../9/l2Book/SOL.lz4 before the padded .../09/l2Book/SOL.lz4. A missing hour
    /// costs up to eight requests: four combinations, each with a HEAD and a listing.
    /// </summary>
    private async Task<Uri?> ResolveArchiveObjectUriAsync(string symbol, DateTime hourUtc, CancellationToken token)
    {
        // The symbol is trimmed and upper-cased, so " sol " and "SOL" resolve to the same key.
        var normalizedSymbol = NormalizeSymbol(symbol);
        var dateParts = new[]
        {
            hourUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            hourUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        };
        var hourParts = new[]
        {
            hourUtc.Hour.ToString(CultureInfo.InvariantCulture),
            hourUtc.Hour.ToString("00", CultureInfo.InvariantCulture)
        };

        foreach (var datePart in dateParts)
        {
            foreach (var hourPart in hourParts)
            {
                var prefix = $"market_data/{datePart}/{hourPart}/l2Book/";
                var exactKey = prefix + normalizedSymbol + ".lz4";

                if (await ArchiveObjectExistsAsync(exactKey, token).ConfigureAwait(false))
                {
                    // EscapeDataString encodes every slash as %2F. Turning the slashes back keeps
                    // the key's folder structure in the URL path, while other special characters
                    // stay escaped.
                    return new Uri(ArchiveBaseUrl + "/" + Uri.EscapeDataString(exactKey).Replace("%2F", "/"));
                }

                // The listing finds objects whose name differs from SYMBOL.lz4, such as a
                // .json.lz4 suffix or different letter case.
                var key = await FindS3KeyAsync(prefix, normalizedSymbol, token).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    return new Uri(ArchiveBaseUrl + "/" + Uri.EscapeDataString(key).Replace("%2F", "/"));
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A 403 is treated as missing requester-pays credentials and throws, which ends the whole
    /// build. Any other non-success status, including 404, means the object is absent.
    /// </summary>
    private static async Task<bool> ArchiveObjectExistsAsync(string key, CancellationToken token)
    {
        using var request = CreateArchiveRequest(HttpMethod.Head, new Uri(ArchiveBaseUrl + "/" + Uri.EscapeDataString(key).Replace("%2F", "/")));
        using var response = await HttpClient.SendAsync(request, token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            ThrowRequesterPaysCredentialsRequired();
        }

        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Uses the S3 ListObjectsV2 query (list-type=2) and sees at most the first 200 keys under the
    /// prefix. A 404 or an empty body is treated as no match.
    /// </summary>
    private static async Task<string?> FindS3KeyAsync(string prefix, string symbol, CancellationToken token)
    {
        var uri = ArchiveBaseUrl + "/?list-type=2&prefix=" + Uri.EscapeDataString(prefix) + "&max-keys=200";
        using var request = CreateArchiveRequest(HttpMethod.Get, new Uri(uri));
        using var response = await HttpClient.SendAsync(request, token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            ThrowRequesterPaysCredentialsRequired();
        }

        response.EnsureSuccessStatusCode();
        var xml = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(xml))
        {
            return null;
        }

        // Matching on LocalName makes the S3 XML namespace irrelevant. Every Key element anywhere
        // in the response is collected.
        var keys = XDocument.Parse(xml)
            .Descendants()
            .Where(element => element.Name.LocalName == "Key")
            .Select(element => element.Value)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();

        // First prefers a key whose last segment is the symbol with a .lz4 suffix, a .json.lz4
        // suffix or no suffix, ignoring case. Otherwise it takes the first key containing /SYMBOL
        // anywhere, which also includes names that merely begin with the symbol.
        return keys.FirstOrDefault(key => key.EndsWith("/" + symbol + ".lz4", StringComparison.OrdinalIgnoreCase)
                                       || key.EndsWith("/" + symbol + ".json.lz4", StringComparison.OrdinalIgnoreCase)
                                       || key.EndsWith("/" + symbol, StringComparison.OrdinalIgnoreCase))
            ?? keys.FirstOrDefault(key => key.Contains("/" + symbol, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The request and response stay alive for the whole enumeration. When the caller stops early,
    /// disposing the enumerator disposes the stream, the response and the request.
    /// </summary>
    private async IAsyncEnumerable<ArchiveSnapshot> ReadArchiveSnapshotsAsync(Uri uri, string symbol, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token)
    {
        using var request = CreateArchiveRequest(HttpMethod.Get, uri);
        // ResponseHeadersRead returns once the headers arrive, so the body is decompressed while
        // it downloads instead of being buffered first.
        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            ThrowRequesterPaysCredentialsRequired();
        }

        response.EnsureSuccessStatusCode();

        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);

        // Lines that do not yield a snapshot are skipped silently.
        await foreach (var line in Lz4FrameLineReader.ReadLinesAsync(stream, token).ConfigureAwait(false))
        {
            if (TryParseSnapshot(line, symbol, out var snapshot))
            {
                yield return snapshot;
            }
        }
    }

    /// <summary>
    /// Accepts either the book object itself or a wrapper whose data property holds it. The price
    /// comes from the mid of the top bid and ask first, then from midPx, then from markPx. Any JSON
    /// or type error lands in the catch and gives false, so a bad line drops only that line.
    /// </summary>
    private static bool TryParseSnapshot(string line, string symbol, out ArchiveSnapshot snapshot)
    {
        snapshot = default;

        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;

            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("data", out var data)
                && data.ValueKind == JsonValueKind.Object)
            {
                root = data;
            }

            if (!TryReadTime(root, out var timeUtc))
            {
                return false;
            }

            // A line for another coin is rejected, while a line with no coin property is accepted.
            // A non-string coin makes GetString throw, which the catch turns into false.
            if (root.TryGetProperty("coin", out var coinElement)
                && !string.Equals(coinElement.GetString(), NormalizeSymbol(symbol), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!TryReadBestBookPrice(root, out var price)
                && !TryReadDouble(root, "midPx", out price)
                && !TryReadDouble(root, "markPx", out price))
            {
                return false;
            }

            snapshot = new ArchiveSnapshot(timeUtc, price);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the first of time, timestamp and ts whose value is an integer, either a JSON number or
    /// a numeric string, and reads it as Unix milliseconds. Example: 90000 becomes 00:01:30 UTC on
    /// the epoch day.
    /// </summary>
    private static bool TryReadTime(JsonElement root, out DateTime timeUtc)
    {
        timeUtc = default;

        foreach (var name in new[] { "time", "timestamp", "ts" })
        {
            if (!root.TryGetProperty(name, out var element))
            {
                continue;
            }

            // A fractional number fails TryGetInt64. In that case the loop moves on to the next
            // property name instead of rounding.
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var numericValue))
            {
                timeUtc = DateTimeOffset.FromUnixTimeMilliseconds(numericValue).UtcDateTime;
                return true;
            }

            if (element.ValueKind == JsonValueKind.String && long.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out numericValue))
            {
                timeUtc = DateTimeOffset.FromUnixTimeMilliseconds(numericValue).UtcDateTime;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// levels[0] is read as the bids and levels[1] as the asks, and the best price on each side is
    /// its first entry. Example: a bid of 10.0 and an ask of 10.2 give 10.1. A mid of zero or below
    /// returns false, so the caller falls back to midPx.
    /// </summary>
    private static bool TryReadBestBookPrice(JsonElement root, out double price)
    {
        price = 0;

        if (!root.TryGetProperty("levels", out var levels)
            || levels.ValueKind != JsonValueKind.Array
            || levels.GetArrayLength() < 2)
        {
            return false;
        }

        var bids = levels[0];
        var asks = levels[1];
        if (!TryReadLevelPrice(bids, out var bid) || !TryReadLevelPrice(asks, out var ask))
        {
            return false;
        }

        price = (bid + ask) / 2;
        return price > 0;
    }

    /// <summary>
    /// Only the first level of a side is read. An empty or non-array side makes the whole book
    /// price fail.
    /// </summary>
    private static bool TryReadLevelPrice(JsonElement side, out double price)
    {
        price = 0;

        if (side.ValueKind != JsonValueKind.Array || side.GetArrayLength() == 0)
        {
            return false;
        }

        var first = side[0];
        return TryReadDouble(first, "px", out price) || TryReadDouble(first, "price", out price);
    }

    /// <summary>
    /// Both numbers and numeric strings are accepted. Strings are parsed with the invariant culture
    /// and without thousands separators, so "1,5" fails.
    /// </summary>
    private static bool TryReadDouble(JsonElement element, string propertyName, out double value)
    {
        value = 0;

        if (!element.TryGetProperty(propertyName, out var property))
        {
            return false;
        }

        if (property.ValueKind == JsonValueKind.Number)
        {
            return property.TryGetDouble(out value);
        }

        return property.ValueKind == JsonValueKind.String
               && double.TryParse(property.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private void SaveCandles(HyperliquidArchiveBuildRequest request, IReadOnlyCollection<IHistoricalCandle> candles, CancellationToken token)
    {
        // Files are written to root, then an optional test folder, then ProviderCode, then the
        // timeframe path, then the symbol with slashes turned into @ and colons into #.
        var dataProviderPath = request.IsTestMode ? Path.Combine(_historicalRoot, "test", ProviderCode) : Path.Combine(_historicalRoot, ProviderCode);
        var timeframePath = Path.Combine(dataProviderPath, GetTimeframePath(request.DataSeriesType, request.DataSeriesValue), ReplaceSpecialSymbols(request.Symbol));
        Directory.CreateDirectory(timeframePath);

        // Second, minute and hour bars go into one file per UTC year, named Y0101 for year Y. Day
        // and week bars go into one file per UTC date, named yyyyMMdd.
        var useYearFiles = request.DataSeriesType is DataSeriesType.Second or DataSeriesType.Minute or DataSeriesType.Hour;
        var grouped = useYearFiles
            ? candles.GroupBy(candle => candle.Time.ToUniversalTime().Year)
                .Select(group => ($"{group.Key}0101", group.OrderBy(c => c.Time).ToList()))
            : candles.GroupBy(candle => candle.Time.ToUniversalTime().Date)
                .Select(group => (group.Key.ToString("yyyyMMdd", CultureInfo.InvariantCulture), group.OrderBy(c => c.Time).ToList()));

        foreach (var (fileName, groupCandles) in grouped)
        {
            token.ThrowIfCancellationRequested();
            var fullFileName = Path.Combine(timeframePath, fileName);
            var sequence = $"{request.Symbol}-{request.DataSeriesType}-{request.DataSeriesValue}-{fileName}";
            var finalCandles = groupCandles;
            // Existing files are merged. For each bar time the newly built bar wins, because it
            // follows the stored bars in the concatenation and Last is taken per group. Stored
            // bars at other times are kept, and null entries from the store are dropped.
            if (_marketDataStore.Exists(fullFileName))
            {
                finalCandles = _marketDataStore.Read(fullFileName, sequence)
                    .Concat(groupCandles)
                    .Where(candle => candle != null)
                    .GroupBy(candle => candle.Time)
                    .Select(candleGroup => candleGroup.Last())
                    .OrderBy(candle => candle.Time)
                    .ToList();
            }

            _marketDataStore.Write(fullFileName, finalCandles, sequence);
        }
    }

    private static async Task SaveMetadataAsync(HyperliquidArchiveBuildRequest request, IReadOnlyCollection<IHistoricalCandle> candles, CancellationToken token)
    {
        // The period bounds come only from the candles of this build, taken in UTC.
        var periodStart = candles.Min(candle => candle.Time.ToUniversalTime());
        var periodEnd = candles.Max(candle => candle.CloseTime.ToUniversalTime());

        // Waits on the shared session semaphore so this database work does not overlap other code
        // holding it. The finally block releases it even when SaveChangesAsync throws.
        await Session.DbSemaphoreSlim.WaitAsync(token).ConfigureAwait(false);
        try
        {
            using var db = Session.Instance.DbContextFactory.GetContext();
            // Looks up one row per symbol, data type, provider, series value, series type and test
            // flag. The series type is stored as the enum's name.
            var metaData = db.HistoricalMetaDatas.FirstOrDefault(item =>
                item.Symbol == request.Symbol &&
                item.DataType == "Candle" &&
                item.DataProviderId == request.DataProviderId &&
                item.DataSeriesValue == request.DataSeriesValue &&
                item.DataSeriesType == request.DataSeriesType.ToString() &&
                item.IsTest == request.IsTestMode);

            if (metaData == null)
            {
                metaData = new HistoricalMetaData
                {
                    Symbol = request.Symbol,
                    DataType = "Candle",
                    DataProviderId = request.DataProviderId,
                    DataSeriesType = request.DataSeriesType.ToString(),
                    DataSeriesValue = request.DataSeriesValue,
                    PeriodStart = periodStart,
                    PeriodEnd = periodEnd,
                    IsTest = request.IsTestMode
                };
                db.HistoricalMetaDatas.Add(metaData);
            }
            else
            {
                // An existing row's period is only widened, never narrowed. Example: a stored span
                // of months 1 to 3 plus a build of month 6 records months 1 to 6.
                if (periodStart < metaData.PeriodStart)
                {
                    metaData.PeriodStart = periodStart;
                }

                if (periodEnd > metaData.PeriodEnd)
                {
                    metaData.PeriodEnd = periodEnd;
                }
            }

            await db.SaveChangesAsync(token).ConfigureAwait(false);
        }
        finally
        {
            Session.DbSemaphoreSlim.Release();
        }
    }

    /// <summary>
    /// A count below 1 is raised to 1. Example: Minute with 5 gives five minutes, and Week with 2
    /// gives fourteen days.
    /// </summary>
    private static TimeSpan GetInterval(DataSeriesType dataSeriesType, int value)
    {
        value = Math.Max(1, value);

        return dataSeriesType switch
        {
            DataSeriesType.Second => TimeSpan.FromSeconds(value),
            DataSeriesType.Minute => TimeSpan.FromMinutes(value),
            DataSeriesType.Hour => TimeSpan.FromHours(value),
            DataSeriesType.Day => TimeSpan.FromDays(value),
            DataSeriesType.Week => TimeSpan.FromDays(7 * value),
            _ => throw new NotSupportedException($"Hyperliquid archive candle builder does not support {dataSeriesType}.")
        };
    }

    private static DateTime FloorToInterval(DateTime timeUtc, DataSeriesType dataSeriesType, int value)
    {
        timeUtc = DateTime.SpecifyKind(timeUtc, DateTimeKind.Utc);
        var interval = GetInterval(dataSeriesType, value);

        // Day bars always start at midnight and week bars on Sunday, whatever the count. With a
        // count above 1 the bars start every count days or weeks, so no bar overlaps the next.
        if (dataSeriesType == DataSeriesType.Day)
        {
            // Floors the date's ticks to a multiple of the interval counted from
            // DateTime.MinValue. With a count of 1 this is midnight of the same day.
            return new DateTime(timeUtc.Date.Ticks - (timeUtc.Date.Ticks % interval.Ticks), DateTimeKind.Utc);
        }

        if (dataSeriesType == DataSeriesType.Week)
        {
            var weekStart = timeUtc.Date.AddDays(-(int)timeUtc.DayOfWeek);
            // Ticks are counted from a base six days after DateTime.MinValue, which falls on a
            // Sunday, so multiples of the interval land on Sundays.
            return new DateTime(weekStart.Ticks - ((weekStart.Ticks - TimeSpan.FromDays(6).Ticks) % interval.Ticks), DateTimeKind.Utc);
        }

        // Second, minute and hour bars are floored on ticks since DateTime.MinValue. Example: with
        // 5-minute bars, 10:07 falls in the bar starting at 10:05.
        var ticks = timeUtc.Ticks - (timeUtc.Ticks % interval.Ticks);
        return new DateTime(ticks, DateTimeKind.Utc);
    }

    /// <summary>
    /// Example: Minute 1 gives minute/1 and Minute 5 gives minute/5, but Second 1 gives just
    /// second. Day and Week ignore the count.
    /// </summary>
    private static string GetTimeframePath(DataSeriesType type, int value)
    {
        return type switch
        {
            DataSeriesType.Second => value == 1 ? "second" : Path.Combine("second", value.ToString(CultureInfo.InvariantCulture)),
            DataSeriesType.Minute => value == 1 ? Path.Combine("minute", "1") : Path.Combine("minute", value.ToString(CultureInfo.InvariantCulture)),
            DataSeriesType.Hour => value == 1 ? Path.Combine("hour", "1") : Path.Combine("hour", value.ToString(CultureInfo.InvariantCulture)),
            DataSeriesType.Day => "day",
            DataSeriesType.Week => "week",
            _ => type.ToString().ToLowerInvariant()
        };
    }

    /// <summary>
    /// Both bounds are truncated to the whole hour, and the end hour is included. The inputs' Kind
    /// is ignored, and the results are marked UTC.
    /// </summary>
    private static IEnumerable<DateTime> EnumerateHours(DateTime startUtc, DateTime endUtc)
    {
        var current = new DateTime(startUtc.Year, startUtc.Month, startUtc.Day, startUtc.Hour, 0, 0, DateTimeKind.Utc);
        var end = new DateTime(endUtc.Year, endUtc.Month, endUtc.Day, endUtc.Hour, 0, 0, DateTimeKind.Utc);

        while (current <= end)
        {
            yield return current;
            current = current.AddHours(1);
        }
    }

    /// <summary>
    /// A null symbol becomes an empty string instead of throwing.
    /// </summary>
    private static string NormalizeSymbol(string symbol)
    {
        return (symbol ?? string.Empty).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Slash and colon are replaced so the symbol can be used as a single folder name.
    /// </summary>
    private static string ReplaceSpecialSymbols(string value)
    {
        return value.Replace('/', '@').Replace(':', '#');
    }

    private static void ValidateRequest(HyperliquidArchiveBuildRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.Symbol))
        {
            throw new ArgumentException("Symbol is required.", nameof(request));
        }

        if (request.PeriodEndUtc <= request.PeriodStartUtc)
        {
            throw new ArgumentException("End date must be later than start date.", nameof(request));
        }

        if (request.DataProviderId <= 0)
        {
            throw new ArgumentException("Hyperliquid data provider id is required.", nameof(request));
        }

        // Called only for its exception, so an unsupported series type fails here before any
        // download.
        GetInterval(request.DataSeriesType, request.DataSeriesValue);
    }

    private void RaiseMessage(string message, string subMessage)
    {
        RaiseMessageEvent?.Invoke(this, new MessageEventArgs(message, subMessage));
    }

    /// <summary>
    /// One parsed line: its UTC time and the price chosen by TryParseSnapshot.
    /// </summary>
    private readonly record struct ArchiveSnapshot(DateTime TimeUtc, double Price);

    /// <summary>
    /// Accumulates one bar. The first Add sets open, high and low, later calls widen high and low,
    /// and every call moves the close and raises the count.
    /// </summary>
    private sealed class ArchiveCandleBuilder
    {
        private readonly TimeSpan _interval;
        private readonly string _symbol;
        private double _close;
        private double _high;
        private double _low;
        private double _open;

        public ArchiveCandleBuilder(string symbol, DateTime timeUtc, TimeSpan interval)
        {
            _symbol = symbol;
            TimeUtc = DateTime.SpecifyKind(timeUtc, DateTimeKind.Utc);
            _interval = interval;
        }

        public DateTime TimeUtc { get; }

        public int Count { get; private set; }

        public void Add(double price)
        {
            if (Count == 0)
            {
                _open = price;
                _high = price;
                _low = price;
            }
            else
            {
                _high = Math.Max(_high, price);
                _low = Math.Min(_low, price);
            }

            _close = price;
            Count++;
        }

        /// <summary>
        /// CloseTime is one tick before the next bar starts. Example: a one-minute bar at 10:07
        /// closes at 10:07:59.9999999. Volume is zero and VWAP takes the close, because a snapshot
        /// carries only a time and a price.
        /// </summary>
        public HistoricalCandle ToCandle()
        {
            return new HistoricalCandle
            {
                Symbol = _symbol,
                EventTime = TimeUtc,
                Time = TimeUtc,
                CloseTime = TimeUtc.Add(_interval).AddTicks(-1),
                Open = _open,
                High = _high,
                Low = _low,
                Close = _close,
                Volume = 0,
                Count = Count,
                VWAP = _close,
                IsClosed = true,
                Sequence = "hyperliquid-archive-l2-mid"
            };
        }
    }

    /// <summary>
    /// The requester-pays header is added before signing, so SignAwsRequest reads it into the
    /// signed headers. Without loadable credentials the request goes out unsigned, and a 403
    /// response then raises the credentials exception.
    /// </summary>
    private static HttpRequestMessage CreateArchiveRequest(HttpMethod method, Uri uri)
    {
        var request = new HttpRequestMessage(method, uri);
        request.Headers.TryAddWithoutValidation("x-amz-request-payer", "requester");

        if (AwsCredentials.TryLoad(out var credentials))
        {
            SignAwsRequest(request, credentials);
        }

        return request;
    }

    private static void ThrowRequesterPaysCredentialsRequired()
    {
        throw new InvalidOperationException("Hyperliquid archive is an AWS requester-pays bucket. Configure AWS credentials with S3 read access in Tools > Options > Historical Data, AWS_ACCESS_KEY_ID/AWS_SECRET_ACCESS_KEY, or %USERPROFILE%\\.aws\\credentials, then run the archive build again.");
    }

    /// <summary>
    /// Credentials are searched in order: app settings, then the AWS_ACCESS_KEY_ID and
    /// AWS_SECRET_ACCESS_KEY environment variables, then the shared credentials file. The first
    /// complete source wins.
    /// </summary>
    private sealed class AwsCredentials
    {
        public string AccessKeyId { get; init; } = string.Empty;

        public string SecretAccessKey { get; init; } = string.Empty;

        public string? SessionToken { get; init; }

        /// <summary>
        /// Called for every archive request, so settings, environment and file are read again each
        /// time, and changes apply from the next request on.
        /// </summary>
        public static bool TryLoad(out AwsCredentials credentials)
        {
            if (HyperliquidArchiveAwsSettings.TryLoadCredentials(out var settings))
            {
                credentials = new AwsCredentials
                {
                    AccessKeyId = settings.AccessKeyId,
                    SecretAccessKey = settings.SecretAccessKey,
                    SessionToken = settings.SessionToken
                };
                return true;
            }

            var accessKeyId = Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID");
            var secretAccessKey = Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY");
            var sessionToken = Environment.GetEnvironmentVariable("AWS_SESSION_TOKEN");

            if (!string.IsNullOrWhiteSpace(accessKeyId) && !string.IsNullOrWhiteSpace(secretAccessKey))
            {
                credentials = new AwsCredentials
                {
                    AccessKeyId = accessKeyId.Trim(),
                    SecretAccessKey = secretAccessKey.Trim(),
                    SessionToken = sessionToken?.Trim()
                };
                return true;
            }

            return TryLoadFromCredentialsFile(out credentials);
        }

        /// <summary>
        /// Reads the profile named by AWS_PROFILE, or default, from the user's .aws/credentials
        /// file as simple INI. Comments start with # or ;, sections are in brackets, and the first
        /// = splits the key from the value.
        /// </summary>
        private static bool TryLoadFromCredentialsFile(out AwsCredentials credentials)
        {
            credentials = null!;

            var profile = Environment.GetEnvironmentVariable("AWS_PROFILE");
            if (string.IsNullOrWhiteSpace(profile))
            {
                profile = "default";
            }

            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".aws", "credentials");
            if (!File.Exists(path))
            {
                return false;
            }

            var inProfile = false;
            string? accessKeyId = null;
            string? secretAccessKey = null;
            string? sessionToken = null;

            foreach (var rawLine in File.ReadLines(path))
            {
                var line = rawLine.Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#") || line.StartsWith(";"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Stops at the next section header once the chosen profile has both keys. If
                    // the first section was incomplete, a later section with the same name keeps
                    // adding values.
                    if (inProfile && !string.IsNullOrWhiteSpace(accessKeyId) && !string.IsNullOrWhiteSpace(secretAccessKey))
                    {
                        break;
                    }

                    inProfile = string.Equals(line.Trim('[', ']'), profile, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (!inProfile)
                {
                    continue;
                }

                var parts = line.Split('=', 2);
                if (parts.Length != 2)
                {
                    continue;
                }

                var key = parts[0].Trim();
                var value = parts[1].Trim();
                if (key.Equals("aws_access_key_id", StringComparison.OrdinalIgnoreCase))
                {
                    accessKeyId = value;
                }
                else if (key.Equals("aws_secret_access_key", StringComparison.OrdinalIgnoreCase))
                {
                    secretAccessKey = value;
                }
                else if (key.Equals("aws_session_token", StringComparison.OrdinalIgnoreCase))
                {
                    sessionToken = value;
                }
            }

            if (string.IsNullOrWhiteSpace(accessKeyId) || string.IsNullOrWhiteSpace(secretAccessKey))
            {
                return false;
            }

            credentials = new AwsCredentials
            {
                AccessKeyId = accessKeyId,
                SecretAccessKey = secretAccessKey,
                SessionToken = sessionToken
            };
            return true;
        }
    }

    /// <summary>
    /// Implements AWS Signature Version 4 for S3 in us-east-1 with an unsigned payload. It builds
    /// the canonical request from the method, path, sorted query and signed headers, then hashes it
    /// into the string to sign. It derives the signing key from the secret, date, region and
    /// service, and puts the hex HMAC into the Authorization header.
    /// </summary>
    private static void SignAwsRequest(HttpRequestMessage request, AwsCredentials credentials)
    {
        const string region = "us-east-1";
        const string service = "s3";

        // One timestamp feeds both x-amz-date and the credential scope date, so the two agree.
        var now = DateTime.UtcNow;
        var amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var dateStamp = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var host = request.RequestUri!.Host;

        // Host is set explicitly so GetHeaderValue can read it back for the canonical headers.
        request.Headers.Host = host;
        request.Headers.TryAddWithoutValidation("x-amz-date", amzDate);
        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", "UNSIGNED-PAYLOAD");

        if (!string.IsNullOrWhiteSpace(credentials.SessionToken))
        {
            request.Headers.TryAddWithoutValidation("x-amz-security-token", credentials.SessionToken);
        }

        var headersToSign = new List<string>
        {
            "host",
            "x-amz-content-sha256",
            "x-amz-date",
            "x-amz-request-payer"
        };

        if (!string.IsNullOrWhiteSpace(credentials.SessionToken))
        {
            headersToSign.Add("x-amz-security-token");
        }

        // SigV4 lists headers sorted by lowercase name, and ordinal order gives that order for
        // these names.
        headersToSign.Sort(StringComparer.Ordinal);

        // Each header contributes name:value with a trailing newline, and the canonical request
        // adds one more newline after the block, as SigV4 expects.
        var canonicalHeaders = string.Concat(headersToSign.Select(name => $"{name}:{GetHeaderValue(request, name).Trim()}\n"));
        var signedHeaders = string.Join(";", headersToSign);
        var canonicalRequest = $"{request.Method.Method}\n{CanonicalUri(request.RequestUri)}\n{CanonicalQueryString(request.RequestUri)}\n{canonicalHeaders}\n{signedHeaders}\nUNSIGNED-PAYLOAD";
        var credentialScope = $"{dateStamp}/{region}/{service}/aws4_request";
        var stringToSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{credentialScope}\n{ToHex(Sha256Hash(canonicalRequest))}";
        var signingKey = GetSignatureKey(credentials.SecretAccessKey, dateStamp, region, service);
        var signature = ToHex(HmacSha256(signingKey, stringToSign));
        var authorization = $"AWS4-HMAC-SHA256 Credential={credentials.AccessKeyId}/{credentialScope}, SignedHeaders={signedHeaders}, Signature={signature}";

        request.Headers.TryAddWithoutValidation("Authorization", authorization);
    }

    /// <summary>
    /// Multiple values of a header are joined with commas. A missing header gives an empty value.
    /// </summary>
    private static string GetHeaderValue(HttpRequestMessage request, string name)
    {
        if (string.Equals(name, "host", StringComparison.OrdinalIgnoreCase))
        {
            return request.Headers.Host ?? string.Empty;
        }

        return request.Headers.TryGetValues(name, out var values) ? string.Join(",", values) : string.Empty;
    }

    /// <summary>
    /// Uses the URI's escaped path, so the slashes restored in the key and the remaining %XX
    /// escapes match what is sent.
    /// </summary>
    private static string CanonicalUri(Uri uri)
    {
        return string.IsNullOrEmpty(uri.AbsolutePath) ? "/" : uri.AbsolutePath;
    }

    /// <summary>
    /// Unescapes and then re-escapes each name and value so both are encoded the same way, then
    /// sorts by name and value. Example: prefix=a%2Fb&amp;list-type=2&amp;max-keys=200 becomes
    /// list-type=2&amp;max-keys=200&amp;prefix=a%2Fb.
    /// </summary>
    private static string CanonicalQueryString(Uri uri)
    {
        var query = uri.Query.TrimStart('?');
        if (string.IsNullOrWhiteSpace(query))
        {
            return string.Empty;
        }

        return string.Join(
            "&",
            query
                .Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(part =>
                {
                    var valuePair = part.Split('=', 2);
                    var key = Uri.EscapeDataString(Uri.UnescapeDataString(valuePair[0]));
                    var value = valuePair.Length > 1 ? Uri.EscapeDataString(Uri.UnescapeDataString(valuePair[1])) : string.Empty;
                    return new KeyValuePair<string, string>(key, value);
                })
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .ThenBy(pair => pair.Value, StringComparer.Ordinal)
                .Select(pair => pair.Key + "=" + pair.Value));
    }

    private static byte[] Sha256Hash(string value)
    {
        return SHA256.HashData(Encoding.UTF8.GetBytes(value));
    }

    private static byte[] HmacSha256(byte[] key, string data)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
    }

    /// <summary>
    /// Chains HMACs: "AWS4" plus the secret keys the date, that result keys the region, then the
    /// service, then the fixed aws4_request string.
    /// </summary>
    private static byte[] GetSignatureKey(string key, string dateStamp, string regionName, string serviceName)
    {
        var kDate = HmacSha256(Encoding.UTF8.GetBytes("AWS4" + key), dateStamp);
        var kRegion = HmacSha256(kDate, regionName);
        var kService = HmacSha256(kRegion, serviceName);
        return HmacSha256(kService, "aws4_request");
    }

    /// <summary>
    /// SigV4 expects lowercase hex, while Convert.ToHexString produces uppercase.
    /// </summary>
    private static string ToHex(byte[] bytes)
    {
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Parses the LZ4 frame header, then walks the size-prefixed blocks and decompresses each one
    /// on its own. It splits the UTF-8 text into lines and carries a partial last line over to the
    /// next block.
    /// </summary>
    private static class Lz4FrameLineReader
    {
        /// <summary>
        /// LZ4 frame magic number, compared with the first four bytes read as a UInt32.
        /// </summary>
        private const uint Magic = 0x184D2204;

        public static async IAsyncEnumerable<string> ReadLinesAsync(Stream stream, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token)
        {
            // leaveOpen keeps the response stream open for the caller to dispose.
            var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
            var magic = ReadUInt32(reader);
            if (magic != Magic)
            {
                throw new InvalidDataException("Unsupported Hyperliquid archive file: expected an LZ4 frame.");
            }

            var frameDescriptor = reader.ReadByte();
            var blockDescriptor = reader.ReadByte();
            // Bits of the FLG byte: bit 3 means a content size follows, bit 0 means a dictionary
            // ID follows, and bit 5 means blocks are independent.
            var hasContentSize = (frameDescriptor & 0x08) != 0;
            var hasDictionaryId = (frameDescriptor & 0x01) != 0;
            var blockIndependent = (frameDescriptor & 0x20) != 0;

            // Each block is decompressed into a fresh buffer with no history of earlier blocks, so
            // only independent blocks can be read.
            if (!blockIndependent)
            {
                throw new InvalidDataException("Dependent LZ4 blocks are not supported.");
            }

            if (hasContentSize)
            {
                reader.ReadInt64();
            }

            if (hasDictionaryId)
            {
                reader.ReadUInt32();
            }

            // Skips the header checksum byte that ends the frame descriptor.
            reader.ReadByte();

            var maxBlockSize = GetMaxBlockSize(blockDescriptor);
            var lineBuffer = string.Empty;

            while (true)
            {
                token.ThrowIfCancellationRequested();

                // A block size of zero is the frame's end mark.
                var rawSize = ReadUInt32(reader);
                if (rawSize == 0)
                {
                    break;
                }

                // The high bit marks a block stored uncompressed. The low 31 bits give its length
                // in bytes.
                var isUncompressed = (rawSize & 0x80000000u) != 0;
                var size = (int)(rawSize & 0x7FFFFFFFu);
                var block = reader.ReadBytes(size);

                if (block.Length != size)
                {
                    throw new EndOfStreamException("Unexpected end of LZ4 archive block.");
                }

                var decompressed = isUncompressed ? block : DecompressBlock(block, maxBlockSize);
                // The unfinished line from the previous block is prepended, so a JSON line that
                // spans two blocks comes out whole.
                var text = lineBuffer + Encoding.UTF8.GetString(decompressed);
                var startIndex = 0;

                for (var i = 0; i < text.Length; i++)
                {
                    if (text[i] != '\n')
                    {
                        continue;
                    }

                    // A trailing CR is removed from CRLF line endings, and empty lines are not
                    // yielded.
                    var line = text.Substring(startIndex, i - startIndex).TrimEnd('\r');
                    startIndex = i + 1;

                    if (line.Length > 0)
                    {
                        yield return line;
                    }
                }

                lineBuffer = startIndex < text.Length ? text.Substring(startIndex) : string.Empty;

                // Yields control after each block so a long file is not processed in one
                // uninterrupted synchronous run.
                await Task.Yield();
            }

            // Text after the last newline is returned as a final line.
            if (!string.IsNullOrWhiteSpace(lineBuffer))
            {
                yield return lineBuffer.TrimEnd('\r');
            }
        }

        /// <summary>
        /// Decodes LZ4 sequences. Each token's high nibble is the literal length and its low nibble
        /// is the match length minus 4, and a nibble of 15 is extended by further bytes. The
        /// literals are copied first, then a two-byte little-endian offset points back into the
        /// output for the match copy. The last sequence holds only literals, which is where the
        /// loop exits.
        /// </summary>
        private static byte[] DecompressBlock(byte[] input, int maxOutputSize)
        {
            var output = new byte[maxOutputSize];
            var inputIndex = 0;
            var outputIndex = 0;

            while (inputIndex < input.Length)
            {
                var token = input[inputIndex++];
                var literalLength = token >> 4;
                if (literalLength == 15)
                {
                    literalLength += ReadLength(input, ref inputIndex);
                }

                EnsureCapacity(ref output, outputIndex + literalLength);
                Buffer.BlockCopy(input, inputIndex, output, outputIndex, literalLength);
                inputIndex += literalLength;
                outputIndex += literalLength;

                if (inputIndex >= input.Length)
                {
                    break;
                }

                var offset = input[inputIndex] | (input[inputIndex + 1] << 8);
                inputIndex += 2;

                // The offset must point into bytes already written, and zero is rejected.
                if (offset <= 0 || offset > outputIndex)
                {
                    throw new InvalidDataException("Invalid LZ4 match offset.");
                }

                var matchLength = token & 0x0F;
                if (matchLength == 15)
                {
                    matchLength += ReadLength(input, ref inputIndex);
                }

                matchLength += 4;
                EnsureCapacity(ref output, outputIndex + matchLength);

                // Copies byte by byte so that when the offset is smaller than the match length,
                // bytes written in this loop are read again. Example: after "a", an offset of 1
                // and a length of 6 write six more "a".
                for (var i = 0; i < matchLength; i++)
                {
                    output[outputIndex + i] = output[outputIndex - offset + i];
                }

                outputIndex += matchLength;
            }

            Array.Resize(ref output, outputIndex);
            return output;
        }

        /// <summary>
        /// Sums extension bytes until one is below 255. Example: bytes 255 and 10 add 265, so a
        /// literal nibble of 15 becomes 280.
        /// </summary>
        private static int ReadLength(byte[] input, ref int index)
        {
            var total = 0;
            byte value;

            do
            {
                value = input[index++];
                total += value;
            }
            while (value == 255);

            return total;
        }

        /// <summary>
        /// Grows the buffer by doubling its size until the required length fits.
        /// </summary>
        private static void EnsureCapacity(ref byte[] output, int required)
        {
            if (required <= output.Length)
            {
                return;
            }

            var newSize = output.Length;
            while (newSize < required)
            {
                newSize *= 2;
            }

            Array.Resize(ref output, newSize);
        }

        /// <summary>
        /// Reads four bytes as a UInt32 in the machine's byte order, and throws at end of stream
        /// instead of returning a short value.
        /// </summary>
        private static uint ReadUInt32(BinaryReader reader)
        {
            var bytes = reader.ReadBytes(4);
            if (bytes.Length != 4)
            {
                throw new EndOfStreamException();
            }

            return BitConverter.ToUInt32(bytes, 0);
        }

        /// <summary>
        /// Bits 4 to 6 of the BD byte select the maximum block size, which becomes the starting
        /// output buffer size for each block. Codes other than 4 to 6 give 4 MB.
        /// </summary>
        private static int GetMaxBlockSize(byte blockDescriptor)
        {
            var maxBlockCode = (blockDescriptor >> 4) & 0x07;

            return maxBlockCode switch
            {
                4 => 64 * 1024,
                5 => 256 * 1024,
                6 => 1024 * 1024,
                7 => 4 * 1024 * 1024,
                _ => 4 * 1024 * 1024
            };
        }
    }
}
