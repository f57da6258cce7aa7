/*
 * Imports semicolon-delimited tick files into per-symbol storage files and database metadata, and
 * can also build one-minute and one-day candles from the same ticks. ImportTickDataAsync drives
 * the flow. StreamTicksToFiles reads the file line by line through TryParseTickLine, buffers one
 * UTC day of ticks at a time and hands each day to MergeAndWriteCandles, while a candle
 * accumulator collects minute and day buckets. Afterwards SaveMetaData records the tick coverage,
 * and generated candles go through SaveHistoricalCandlesToFiles to year or day files before their
 * own metadata is saved. All file access goes through the one market data store created in the
 * constructor, and progress is reported through RaiseMessageEvent.
 */
using GalteVan.Core.Classes;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.Classes;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.HistoricalTickData.Classes;
using GalteVan.Core.DataProviders.Storage;

using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Messages;
using GalteVan.Core.ViewModels.DataSeries;
using GalteVan.DB.DAL;

using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace GalteVan.Core.DataProviders.DataReaders.Csv.Map.HistoricalTickData;

/// <summary>
///     Provides the ability to import tick data from historical tick files (CSV format).
/// </summary>
/// <remarks>
///     This class reads tick-by-tick data from files in the format:
///     DateTime;Price;Volume
///     (e.g., "20250115 093000;2500.00;15")
/// </remarks>
public class HistoricalTickDataImporter
{
    /// <summary>
    /// Relative folder under the user's Documents directory. Every storage path in this class is
    /// built from it, so changing it moves the imported data and the existence checks together.
    /// </summary>
    private static readonly string HistoricalData = Path.Combine("GalteVan", "DB", "HistoricalData");
    /// <summary>
    /// Provider name whose data gets an extra asset-class folder segment (see
    /// GetDataSeriesDirectory). It is compared case-insensitively.
    /// </summary>
    private const string ImportedHistoricalProvider = "Historical Data";
    private const string ImportedAssetClass = "futures";
    /// <summary>
    /// Holds the same text as ImportedHistoricalProvider. It names the folder that is searched for
    /// data laid out without the asset-class segment.
    /// </summary>
    private const string LegacyImportedProvider = "Historical Data";
    private readonly IMarketDataStore _marketDataStore;
    private readonly string _pathToHistoricalData;
    /// <summary>
    /// Sets how often parsing progress is reported, every 250,000 ticks unless a second passes
    /// first. It is also the starting capacity of each day's tick buffer.
    /// </summary>
    private const int ParseProgressTickInterval = 250000;
    /// <summary>
    /// These exact formats are tried with the invariant culture only after the hand-written compact
    /// parser rejects a value. A general DateTime.TryParse is the last fallback.
    /// </summary>
    private static readonly string[] DateTimeFormats =
    [
        "yyyyMMdd HHmmss ffffff",
        "yyyyMMdd HHmmss fffffff",
        "yyyyMMdd HH:mm:ss ffffff",
        "yyyyMMdd HH:mm:ss fffffff",
        "yyyyMMdd HHmmss",
        "yyyyMMdd HHmmss.fff",
        "yyyyMMdd HHmmss.ffffff",
        "yyyyMMdd HHmmss.fffffff",
        "yyyyMMdd  HHmmss",
        "yyyyMMdd\tHHmmss",
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd HH:mm:ss.fff",
        "yyyy-MM-dd HH:mm:ss.ffffff",
        "yyyy-MM-dd HH:mm:ss.fffffff",
        "yyyyMMddHHmmss",
        "M/d/yyyy h:mm:ss tt",
        "MM/dd/yyyy HH:mm:ss",
        "M/d/yyyy h:mm:ss.fff tt",
        "MM/dd/yyyy HH:mm:ss.fff",
        "MM/dd/yyyy HH:mm:ss.ffffff",
        "MM/dd/yyyy HH:mm:ss.fffffff"
    ];

    /// <summary>
    /// Initializes a new instance of the <see cref="HistoricalTickDataImporter"/> class.
    /// </summary>
    public HistoricalTickDataImporter()
    {
        // The folder is joined to the Documents path with the platform's separator.
        _pathToHistoricalData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), HistoricalData);
        // Makes sure the root folder exists. CreateDirectory does nothing if it is already there.
        // Provider and symbol subfolders are not created here.
        Directory.CreateDirectory(_pathToHistoricalData);
        // One store instance serves every existence check, read and write in this importer.
        _marketDataStore = MarketDataStoreFactory.CreateDefault();
    }

    /// <summary>
    /// Raised when there is a new message with additional details about the import status.
    /// </summary>
    public event EventHandler<MessageEventArgs>? RaiseMessageEvent;

    /// <summary>
    /// Imports tick data from a historical tick file and saves it to GalteVan data storage.
    /// </summary>
    /// <param name="historicalTickFilePath">Path to the .txt file containing tick data.</param>
    /// <param name="symbol">Symbol name for the data.</param>
    /// <param name="providerName">Name of the data provider.</param>
    /// <param name="dataProviderId">Data provider ID.</param>
    /// <param name="connectionId">Connection ID.</param>
    /// <param name="generateMinuteBars">Whether to generate and save minute bars from imported ticks.</param>
    /// <param name="generateDayBars">Whether to generate and save day bars from imported ticks.</param>
    /// <param name="isTestMode">Whether to save the data in test mode.</param>
    /// <param name="token">Cancellation token.</param>
    /// <returns>Number of ticks imported.</returns>
    /// <exception cref="FileNotFoundException">Thrown when the file doesn't exist.</exception>
    public async Task<int> ImportTickDataAsync(
        string historicalTickFilePath,
        string symbol,
        string providerName,
        int dataProviderId,
        int connectionId,
        bool generateMinuteBars = false,
        bool generateDayBars = false,
        bool isTestMode = false,
        CancellationToken token = default)
    {
        if (!File.Exists(historicalTickFilePath))
        {
            throw new FileNotFoundException($"Historical data file not found: {historicalTickFilePath}");
        }

        var fileInfo = new FileInfo(historicalTickFilePath);
        // Used only for the status text. For example, 52,428,800 bytes gives 50.0 MB.
        var fileSizeMB = fileInfo.Length / 1024.0 / 1024.0;

        RaiseMessage($"Reading historical tick data from {Path.GetFileName(historicalTickFilePath)}...", $"({fileSizeMB:F1} MB)");
        RaiseMessage("Parsing tick data...", "0%");
        // Ticks are written to storage during this call, day by day, before any metadata exists.
        // The result carries the tick count, the earliest and latest tick time, and any generated
        // candles.
        var importResult = await StreamTicksToFiles(
            historicalTickFilePath,
            symbol,
            providerName,
            connectionId,
            generateMinuteBars,
            generateDayBars,
            isTestMode,
            fileInfo.Length,
            token).ConfigureAwait(false);

        // A file that is empty or holds only a header ends here. No metadata is saved and no bar
        // files are written.
        if (importResult.TickCount == 0)
        {
            RaiseMessage("No tick data found in file", "");
            return 0;
        }

        RaiseMessage($"Processed {importResult.TickCount:N0} ticks for symbol {symbol}", "Finalizing metadata...");

        
        RaiseMessage("Saving metadata to database...", "");
        // The tick metadata uses the earliest and latest parsed times rather than file order, so
        // an unsorted file still records its full span.
        var tickDataSeriesParams = CreateDataSeriesParams(
            symbol,
            connectionId,
            DataSeriesType.Tick,
            1,
            importResult.PeriodStart,
            importResult.PeriodEnd);
        await SaveMetaData(
            tickDataSeriesParams,
            importResult.PeriodStart,
            importResult.PeriodEnd,
            dataProviderId,
            isTestMode,
            token).ConfigureAwait(false);

        if (generateMinuteBars && importResult.MinuteCandles.Count > 0)
        {
            RaiseMessage("Saving generated minute bars...", "");
            // This sort is what makes passing isSortedByTime: true correct, since the save step
            // then skips its own ordering. The list is non-empty here, which
            // CreateGeneratedDataSeriesParams needs because it reads the first and last items.
            var minuteCandles = importResult.MinuteCandles.OrderBy(candle => candle.Time).ToList();
            var minuteDataSeriesParams = CreateGeneratedDataSeriesParams(
                symbol,
                connectionId,
                DataSeriesType.Minute,
                1,
                minuteCandles);
            // Minute series are written to one file per UTC year. The returned start is the
            // earliest time of the first year group converted to UTC, while the end passed to
            // SaveMetaData is the last candle's unconverted Time.
            var periodStart = await SaveHistoricalCandlesToFiles(
                minuteDataSeriesParams,
                minuteCandles,
                isSortedByTime: true,
                providerName,
                isTestMode,
                token,
                "Saving minute bars...").ConfigureAwait(false);
            await SaveMetaData(
                minuteDataSeriesParams,
                periodStart,
                minuteCandles[^1].Time,
                dataProviderId,
                isTestMode,
                token).ConfigureAwait(false);
        }

        if (generateDayBars && importResult.DayCandles.Count > 0)
        {
            RaiseMessage("Saving generated day bars...", "");
            var dayCandles = importResult.DayCandles.OrderBy(candle => candle.Time).ToList();
            var dayDataSeriesParams = CreateGeneratedDataSeriesParams(
                symbol,
                connectionId,
                DataSeriesType.Day,
                1,
                dayCandles);
            // Day series take the non-tick branch of SaveHistoricalCandlesToFiles and are written
            // to one file per UTC day.
            var periodStart = await SaveHistoricalCandlesToFiles(
                dayDataSeriesParams,
                dayCandles,
                isSortedByTime: true,
                providerName,
                isTestMode,
                token,
                "Saving day bars...").ConfigureAwait(false);
            await SaveMetaData(
                dayDataSeriesParams,
                periodStart,
                dayCandles[^1].Time,
                dataProviderId,
                isTestMode,
                token).ConfigureAwait(false);
        }

        RaiseMessage($"Successfully imported {importResult.TickCount} ticks for {symbol}", "");

        return importResult.TickCount;
    }

    /// <summary>
    /// Imports tick data from a historical tick file with automatic symbol detection.
    /// </summary>
    /// <param name="historicalTickFilePath">Path to the .txt file containing tick data.</param>
    /// <param name="providerName">Name of the data provider.</param>
    /// <param name="dataProviderId">Data provider ID.</param>
    /// <param name="connectionId">Connection ID.</param>
    /// <param name="generateMinuteBars">Whether to generate and save minute bars from imported ticks.</param>
    /// <param name="generateDayBars">Whether to generate and save day bars from imported ticks.</param>
    /// <param name="isTestMode">Whether to save the data in test mode.</param>
    /// <param name="token">Cancellation token.</param>
    /// <returns>Number of ticks imported.</returns>
    public async Task<int> ImportTickDataAutoAsync(
        string historicalTickFilePath,
        string providerName,
        int dataProviderId,
        int connectionId,
        bool generateMinuteBars = false,
        bool generateDayBars = false,
        bool isTestMode = false,
        CancellationToken token = default)
    {
        var symbol = ExtractSymbolFromFilePath(historicalTickFilePath);
        // ExtractSymbolFromFilePath returns null for a blank name or for a name with nothing left
        // once .Last, .Bid and .Ask are removed. Both cases end in this exception.
        if (string.IsNullOrEmpty(symbol))
        {
            throw new ArgumentException($"Could not auto-detect symbol from filename: {Path.GetFileNameWithoutExtension(historicalTickFilePath)}. Please use ImportTickDataAsync and specify the symbol manually.");
        }

        RaiseMessage($"Auto-detected symbol: {symbol}", "");

        // The detected symbol is used as returned, including any session part such as "ES 06-25".
        return await ImportTickDataAsync(
            historicalTickFilePath,
            symbol,
            providerName,
            dataProviderId,
            connectionId,
            generateMinuteBars,
            generateDayBars,
            isTestMode,
            token);
    }

    /// <summary>
    /// Reads the file once and keeps only the current UTC day's ticks in memory. When a tick from
    /// another day arrives, the buffered day is written and the buffer starts again. A day that
    /// shows up again later in the file goes through MergeAndWriteCandles a second time with the
    /// same file path, so it is merged with what that path already holds. A parse failure throws
    /// FormatException with the line number, except for a header-like first line, which is skipped
    /// once.
    /// </summary>
    private async Task<StreamingImportResult> StreamTicksToFiles(
        string filePath,
        string symbol,
        string providerName,
        int connectionId,
        bool generateMinuteBars,
        bool generateDayBars,
        bool isTestMode,
        long fileLength,
        CancellationToken token)
    {
        var result = new StreamingImportResult();
        // This method reads only the DataSeries of this object, for the per-day mutex names. The
        // period values given here are not read in this method.
        var dataSeriesParams = CreateDataSeriesParams(
            symbol,
            connectionId,
            DataSeriesType.Tick,
            1,
            DateTime.MinValue,
            DateTime.MinValue);
        var timeframePath = GetTimeframePath(DataSeriesType.Tick, 1);
        // Tick files go to the provider's tick folder, for example Historical Data/futures/tick/ES
        // 06-25 for the imported provider, joined with the platform separator.
        var symbolSeriesTypeDirectory = GetDataSeriesDirectory(
            providerName,
            timeframePath,
            symbol,
            isTestMode);
        // Candles are built while parsing, so the file is read only once. With both flags false
        // the accumulator stores nothing.
        var generatedCandles = new StreamingGeneratedCandleAccumulator(generateMinuteBars, generateDayBars);

        // Buffer for the day being read. It is replaced, not cleared, after every flush.
        var dayTicks = new List<IHistoricalCandle>(ParseProgressTickInterval);
        var currentDay = DateTime.MinValue;
        // Time of the last tick added to the current day. A smaller time after it marks the day as
        // unsorted, so only that day is sorted before writing.
        DateTime? previousDayTickTime = null;
        var currentDaySorted = true;
        var progressTimer = Stopwatch.StartNew();

        // Writes the buffered day to a file named after the day, such as 20250115, merging it with
        // any stored data for that path. It returns early when nothing is buffered, which covers
        // the final call on a file with no ticks.
        async Task FlushCurrentDayAsync(double progressPercent)
        {
            if (dayTicks.Count == 0 || currentDay == DateTime.MinValue)
            {
                return;
            }

            token.ThrowIfCancellationRequested();

            var fileBasePath = Path.Combine(symbolSeriesTypeDirectory, currentDay.ToString("yyyyMMdd"));
            var mutexName = $"{symbol}-{dataSeriesParams.DataSeries}-{currentDay:yyyyMMdd}";
            // Sorting is only done for days in which a tick came after a later one.
            var ticksForDay = currentDaySorted
                ? dayTicks
                : dayTicks.OrderBy(candle => candle.Time).ToList();
            MergeAndWriteCandles(fileBasePath, mutexName, ticksForDay, currentDay);
            RaiseMessage("Saving tick data...", $"{(int)Math.Clamp(progressPercent, 0, 100)}%");
            // A new list is used so the list just handed to the store is not changed afterwards.
            // The sort state is reset because order is only checked within a day.
            dayTicks = new List<IHistoricalCandle>(ParseProgressTickInterval);
            previousDayTickTime = null;
            currentDaySorted = true;
            // Lets the awaiting caller's context run, for example a UI showing progress, between
            // days.
            await Task.Yield();
        }

        using var streamReader = new StreamReader(filePath);
        long lineNumber = 0;
        var skippedHeader = false;
        string? line;
        while ((line = streamReader.ReadLine()) != null)
        {
            token.ThrowIfCancellationRequested();
            lineNumber++;

            // Blank lines are skipped but still counted, so line numbers in error messages match
            // the file.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (!TryParseTickLine(line, out var tick, out var parseError))
            {
                // A header is accepted only on the first physical line, and only after that line
                // failed to parse as a tick. A header-like line anywhere else, or a failing first
                // line that does not look like a header, stops the import with the error below.
                if (!skippedHeader && lineNumber == 1 && IsHeaderLine(line))
                {
                    skippedHeader = true;
                    RaiseMessage("Header row detected, skipping first line...", "");
                    continue;
                }

                throw new FormatException(
                    $"Unable to parse historical tick file '{Path.GetFileName(filePath)}' at line {lineNumber:N0}. {parseError}");
            }

            tick.Symbol = symbol;
            // Days are grouped by UTC date. The parsed Time has Unspecified kind, which
            // ToUniversalTime treats as local time, so day boundaries depend on the machine's UTC
            // offset. For example, with a UTC+2 offset a tick at 20250115 01:00:00 goes into the
            // file for 20250114.
            var tickDay = tick.Time.ToUniversalTime().Date;
            if (currentDay == DateTime.MinValue)
            {
                currentDay = tickDay;
            }
            else if (tickDay != currentDay)
            {
                // BaseStream.Position reflects how much the StreamReader has already buffered. The
                // percentage therefore runs ahead of the line just parsed.
                var progressPercent = fileLength <= 0
                    ? 0
                    : (double)streamReader.BaseStream.Position / fileLength * 100;
                await FlushCurrentDayAsync(progressPercent).ConfigureAwait(false);
                currentDay = tickDay;
            }

            // Equal times keep the day sorted. Only a strictly earlier time clears the flag.
            if (previousDayTickTime.HasValue && tick.Time < previousDayTickTime.Value)
            {
                currentDaySorted = false;
            }

            previousDayTickTime = tick.Time;
            dayTicks.Add(tick);
            // Every tick is passed to the accumulator. When no bars were requested, the
            // accumulator returns at once without storing anything.
            generatedCandles.Add(tick);
            result.TickCount++;
            // PeriodStart starts at MaxValue and PeriodEnd at MinValue, so the first tick sets
            // both.
            result.PeriodStart = tick.Time < result.PeriodStart ? tick.Time : result.PeriodStart;
            result.PeriodEnd = tick.Time > result.PeriodEnd ? tick.Time : result.PeriodEnd;

            // Progress is reported every 250,000 ticks, or after a second has passed since the
            // last report. The parsing percentage is capped at 99, so 100 is only shown after the
            // loop.
            if (result.TickCount % ParseProgressTickInterval == 0 || progressTimer.ElapsedMilliseconds >= 1000)
            {
                var progressPercent = fileLength <= 0
                    ? 0
                    : Math.Clamp((int)((double)streamReader.BaseStream.Position / fileLength * 100), 0, 99);
                RaiseMessage("Parsing tick data...", $"{progressPercent}% ({result.TickCount:N0} ticks)");
                progressTimer.Restart();
            }
        }

        // Writes the last buffered day. Without this call, the file's final day would not be
        // stored.
        await FlushCurrentDayAsync(100).ConfigureAwait(false);
        RaiseMessage("Parsing tick data...", $"100% ({result.TickCount:N0} ticks)");
        // Candles are read out only after all ticks are in, because any bucket can still change
        // until the last tick has been seen.
        result.MinuteCandles = generatedCandles.GetMinuteCandles();
        result.DayCandles = generatedCandles.GetDayCandles();
        return result;
    }

    /// <summary>
    /// Reads ticks fast - loads all data into memory.
    /// </summary>
    private ImportParseResult ReadTicksFast(string filePath, long fileLength, CancellationToken token)
    {
        // Unlike StreamTicksToFiles, this keeps every tick of the file in one list, so memory
        // grows with the file size. The list starts at a capacity estimated from the file length
        // to reduce resizing.
        var ticks = new List<Tick>(EstimateTickCapacity(fileLength));
        var periodStart = DateTime.MaxValue;
        var periodEnd = DateTime.MinValue;
        // Holds the previous tick's time. It starts at MinValue, so the first tick never marks the
        // data as unsorted.
        var previousTimeIsMax = DateTime.MinValue;
        var isSortedByTime = true;
        var progressTimer = Stopwatch.StartNew();

        // Open file once and read through it
        using var streamReader = new StreamReader(filePath);
        string? line;
        long lineNumber = 0;
        var skippedHeader = false;

        while ((line = streamReader.ReadLine()) != null)
        {
            token.ThrowIfCancellationRequested();
            lineNumber++;

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (!TryParseTickLine(line, out var tick, out var parseError))
            {
                if (!skippedHeader && lineNumber == 1 && IsHeaderLine(line))
                {
                    skippedHeader = true;
                    RaiseMessage("Header row detected, skipping first line...", "");
                    continue;
                }

                throw new FormatException(
                    $"Unable to parse historical tick file '{Path.GetFileName(filePath)}' at line {lineNumber:N0}. {parseError}");
            }

            if (tick.Time < previousTimeIsMax)
            {
                isSortedByTime = false;
            }
            previousTimeIsMax = tick.Time;

            periodStart = tick.Time < periodStart ? tick.Time : periodStart;
            periodEnd = tick.Time > periodEnd ? tick.Time : periodEnd;
            ticks.Add(tick);
            if (ticks.Count % ParseProgressTickInterval == 0 || progressTimer.ElapsedMilliseconds >= 1000)
            {
                var progressPercent = fileLength <= 0
                    ? 0
                    : Math.Clamp((int)((double)streamReader.BaseStream.Position / fileLength * 100), 0, 99);
                RaiseMessage("Parsing tick data...", $"{progressPercent}% ({ticks.Count:N0} ticks)");
                progressTimer.Restart();
            }
        }

        RaiseMessage("Parsing tick data...", $"100% ({ticks.Count:N0} ticks)");

        // When no tick was parsed, both period values come back as MinValue.
        return new ImportParseResult
        {
            Ticks = ticks.ToArray(),
            PeriodStart = periodStart == DateTime.MaxValue ? DateTime.MinValue : periodStart,
            PeriodEnd = periodEnd == DateTime.MinValue ? DateTime.MinValue : periodEnd,
            IsSortedByTime = isSortedByTime
        };
    }

    /// <summary>
    /// Assumes about 32 bytes per line. A 1 MB file (1,048,576 bytes) gives 32,768. A 64 MB file
    /// gives 2,097,152, which is clamped to 2,000,000. A length of zero or less gives 4096.
    /// </summary>
    private static int EstimateTickCapacity(long fileLength)
    {
        if (fileLength <= 0)
        {
            return 4096;
        }

        return (int)Math.Clamp(fileLength / 32, 4096, 2000000);
    }

    /// <summary>
    /// Parses a semicolon-delimited tick line.
    /// Format: DateTime;Price;Volume or DateTime;...;Price;Volume (the last two fields are price and volume).
    /// </summary>
    /// <param name="line">The line to parse, e.g. "20250115 103500 0;26853;26853;26853;26853;97"</param>
    /// <returns>True when the line was parsed into a Tick; otherwise false with an error description.</returns>
    private static bool TryParseTickLine(string line, out Tick? tick, out string? error)
    {
        // The first field is always the timestamp and the last is the volume. The price is the
        // field just before the volume, and any fields in between are ignored. Example: "20250115
        // 103500 0;26853;26853;26853;26853;97" gives 10:35:00, price 26853 from the fifth field
        // and volume 97. "20250115 093000;2500.00;15" gives price 2500.00 and volume 15.
        tick = null;
        error = null;

        var span = line.AsSpan();
        var dateTimeEnd = span.IndexOf(';');
        if (dateTimeEnd < 0)
        {
            error = "Expected semicolon-delimited format: DateTime;Price;Volume or DateTime;...;Price;Volume.";
            return false;
        }

        // A line with only two fields, such as "20250115 093000;15", fails the next check because
        // no semicolon follows the first one.
        var afterDateTime = span[(dateTimeEnd + 1)..];
        var volumeSep = afterDateTime.LastIndexOf(';');
        if (volumeSep < 0)
        {
            error = "Expected at least three fields: DateTime, Price, Volume.";
            return false;
        }

        var dateTimeSpan = span[..dateTimeEnd].Trim();
        // A leading byte order mark character is removed from the timestamp so the first line can
        // still parse.
        if (dateTimeSpan.Length > 0 && dateTimeSpan[0] == '\uFEFF')
        {
            dateTimeSpan = dateTimeSpan[1..].Trim();
        }

        var priceAndVolume = afterDateTime[..volumeSep];
        var priceSep = priceAndVolume.LastIndexOf(';');
        // With exactly three fields no semicolon is left, so the whole remainder is the price.
        var priceSpan = priceSep >= 0
            ? priceAndVolume[(priceSep + 1)..]
            : priceAndVolume;
        var priceSpanTrimmed = priceSpan.Trim();
        var volumeSpanTrimmed = afterDateTime[(volumeSep + 1)..].Trim();

        if (!TryParseHistoricalDateTime(dateTimeSpan, out var parsedDateTime))
        {
            error = $"Invalid DateTime value '{dateTimeSpan.ToString()}'.";
            return false;
        }

        // Price is read with the invariant culture and without thousands separators, so a comma
        // decimal such as "2500,00" is rejected.
        if (!double.TryParse(priceSpanTrimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedPrice))
        {
            error = $"Invalid price value '{priceSpanTrimmed.ToString()}'.";
            return false;
        }

        if (!TryParseVolume(volumeSpanTrimmed, out var parsedVolume))
        {
            error = $"Invalid volume value '{volumeSpanTrimmed.ToString()}'.";
            return false;
        }

        // The same parsed time fills Time, EventTime and CloseTime. RawDateTime keeps the trimmed
        // source text.
        tick = new Tick
        {
            RawDateTime = dateTimeSpan.ToString(),
            Time = parsedDateTime,
            EventTime = parsedDateTime,
            CloseTime = parsedDateTime,
            Price = parsedPrice,
            TickVolume = parsedVolume
        };

        return true;
    }

    private static bool TryParseVolume(ReadOnlySpan<char> value, out long volume)
    {
        // Whole numbers take this first path, which also accepts a leading sign. Otherwise a
        // non-negative decimal is rounded half away from zero, so "15.5" becomes 16 and "2.4"
        // becomes 2.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out volume))
        {
            return true;
        }

        if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var decimalVolume) &&
            decimalVolume >= 0 &&
            decimalVolume <= long.MaxValue)
        {
            volume = (long)decimal.Round(decimalVolume, MidpointRounding.AwayFromZero);
            return true;
        }

        volume = 0;
        return false;
    }

    private static bool TryParseHistoricalDateTime(ReadOnlySpan<char> value, out DateTime result)
    {
        value = value.Trim();

        // The compact parser handles the numeric layouts by reading digits directly. The
        // string-based exact and general parses run only when it fails, including when it read the
        // digits but the date itself was out of range.
        if (TryParseCompactHistoricalDateTime(value, out result))
        {
            return true;
        }

        // AllowWhiteSpaces on the last attempt tolerates extra spaces that the exact formats
        // reject.
        return DateTime.TryParseExact(value.ToString(), DateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
            || DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result);
    }

    private static bool TryParseCompactHistoricalDateTime(ReadOnlySpan<char> value, out DateTime result)
    {
        // Only digits at fixed positions are checked here, and value ranges are left to the
        // DateTime constructor. Example: "20250115 093000 250000" reads 2025-01-15 09:30:00 and
        // passes " 250000" on as the fraction.
        result = default;

        // yyyyMMdd HHmmss ffffff
        if (value.Length >= 15 &&
            TryReadInt(value.Slice(0, 4), out var year) &&
            TryReadInt(value.Slice(4, 2), out var month) &&
            TryReadInt(value.Slice(6, 2), out var day) &&
            char.IsWhiteSpace(value[8]) &&
            TryReadInt(value.Slice(9, 2), out var hour) &&
            TryReadInt(value.Slice(11, 2), out var minute) &&
            TryReadInt(value.Slice(13, 2), out var second))
        {
            // Anything after the fifteenth character, such as " 0" or ".123", is treated as the
            // fractional second.
            return TryCreateDateTime(value[15..], year, month, day, hour, minute, second, out result);
        }

        // yyyyMMddHHmmssffffff
        if (value.Length >= 14 &&
            TryReadInt(value.Slice(0, 4), out year) &&
            TryReadInt(value.Slice(4, 2), out month) &&
            TryReadInt(value.Slice(6, 2), out day) &&
            TryReadInt(value.Slice(8, 2), out hour) &&
            TryReadInt(value.Slice(10, 2), out minute) &&
            TryReadInt(value.Slice(12, 2), out second))
        {
            // The joined form, such as "20250115093000", is tried only when the spaced form fails,
            // for example because position 8 holds a digit.
            return TryCreateDateTime(value[14..], year, month, day, hour, minute, second, out result);
        }

        // Dashed or slashed dates such as "2025-01-15 09:30:00" fail both checks and are left to
        // the format list.
        return false;
    }

    private static bool TryCreateDateTime(
        ReadOnlySpan<char> fractionPart,
        int year,
        int month,
        int day,
        int hour,
        int minute,
        int second,
        out DateTime result)
    {
        result = default;

        try
        {
            // A fraction that cannot be read counts as zero instead of failing, so "20250115
            // 093000xyz" still parses as 09:30:00.
            var ticks = TryReadFractionTicks(fractionPart, out var parsedTicks) ? parsedTicks : 0;
            // Out-of-range parts such as month 13 or hour 25 make the constructor throw. That
            // becomes a false return, which sends the value on to the other parsers.
            result = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified).AddTicks(ticks);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static bool TryReadFractionTicks(ReadOnlySpan<char> value, out long ticks)
    {
        ticks = 0;
        // Skips leading whitespace and an optional dot, then reads at most six digits. Digits
        // after the sixth are ignored.
        value = value.TrimStart();
        if (value.Length == 0)
        {
            return true;
        }

        if (value[0] == '.')
        {
            value = value[1..];
        }

        // Text that does not start with a digit after the dot counts as unreadable, and the caller
        // then uses zero.
        if (value.Length == 0 || !char.IsDigit(value[0]))
        {
            return false;
        }

        var digits = 0;
        var maxDigits = Math.Min(6, value.Length);
        while (digits < maxDigits && char.IsDigit(value[digits]))
        {
            digits++;
        }

        // Fewer than six digits are padded on the right. Example: "123" gives 123, padded to
        // 123000 microseconds, then 1,230,000 ticks, which is 0.123 seconds.
        for (var i = 0; i < digits; i++)
        {
            ticks = (ticks * 10) + (value[i] - '0');
        }

        for (var i = digits; i < 6; i++)
        {
            ticks *= 10;
        }

        // The six fractional digits are microseconds; one microsecond is ten TimeSpan ticks.
        ticks *= 10;
        return true;
    }

    /// <summary>
    /// Accepts only characters that pass char.IsDigit, with no sign. So "09" gives 9, while "-1", "
    /// 9" or an empty slice fail.
    /// </summary>
    private static bool TryReadInt(ReadOnlySpan<char> value, out int result)
    {
        result = 0;
        if (value.Length == 0)
        {
            return false;
        }

        foreach (var ch in value)
        {
            if (!char.IsDigit(ch))
            {
                return false;
            }

            result = (result * 10) + (ch - '0');
        }

        return true;
    }

    private static bool IsHeaderLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        // Leading byte order marks, spaces and tabs are skipped first. "DateTime;Price;Volume"
        // counts as a header. "20250115 093000;x;1" does not, because it starts with a digit.
        var trimmed = line.TrimStart(['\uFEFF', ' ', '\t']);
        return trimmed.Length > 0 &&
               !char.IsDigit(trimmed[0]) &&
               (trimmed.Contains("date", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Contains("time", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the series description used for paths, mutex names and metadata. The instrument
    /// carries only the symbol and the connection id.
    /// </summary>
    private static DataSeriesParamsViewModel CreateDataSeriesParams(string symbol, int connectionId,
        DataSeriesType dataSeriesType, int dataSeriesValue, DateTime periodStart, DateTime periodEnd)
    {
        return new DataSeriesParamsViewModel
        {
            DataSeriesType = dataSeriesType,
            DataSeriesValue = dataSeriesValue,
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            Instrument = new Model.Model.Instrument
            {
                Symbol = symbol,
                ConnectionId = connectionId
            }
        };
    }

    /// <summary>
    /// Takes the period from the first and last candle. The list therefore has to be non-empty, and
    /// ordered by time for these to be the earliest and latest.
    /// </summary>
    private static DataSeriesParamsViewModel CreateGeneratedDataSeriesParams(
        string symbol,
        int connectionId,
        DataSeriesType dataSeriesType,
        int dataSeriesValue,
        IReadOnlyList<IHistoricalCandle> candles)
    {
        return new DataSeriesParamsViewModel
        {
            DataSeriesType = dataSeriesType,
            DataSeriesValue = dataSeriesValue,
            PeriodStart = candles[0].Time,
            PeriodEnd = candles[^1].Time,
            Instrument = new Model.Model.Instrument
            {
                Symbol = symbol,
                ConnectionId = connectionId
            }
        };
    }

    /// <summary>
    /// Minute buckets drop seconds and smaller parts of the tick time, and the close time is the
    /// last tick of that minute. For example, 09:30:42.5 falls in the 09:30 bucket, which closes at
    /// 09:30:59.9999999.
    /// </summary>
    private static List<IHistoricalCandle> BuildMinuteCandles(Tick[] ticks, bool isSortedByTime)
    {
        return BuildCandles(
            ticks,
            isSortedByTime,
            tick => new DateTime(tick.Time.Year, tick.Time.Month, tick.Time.Day, tick.Time.Hour, tick.Time.Minute, 0),
            startTime => startTime.AddMinutes(1).AddTicks(-1));
    }

    /// <summary>
    /// Day buckets use each tick's unconverted Date, not the UTC date used when grouping files. The
    /// close time is 23:59:59.9999999 of that day.
    /// </summary>
    private static List<IHistoricalCandle> BuildDayCandles(Tick[] ticks, bool isSortedByTime)
    {
        return BuildCandles(
            ticks,
            isSortedByTime,
            tick => tick.Time.Date,
            startTime => startTime.AddDays(1).AddTicks(-1));
    }

    /// <summary>
    /// Starts a new candle whenever a tick's bucket differs from the previous tick's, so it depends
    /// on time order, and unsorted input is sorted first. A null or empty array gives an empty
    /// list.
    /// </summary>
    private static List<IHistoricalCandle> BuildCandles(
        Tick[] ticks,
        bool isSortedByTime,
        Func<Tick, DateTime> bucketSelector,
        Func<DateTime, DateTime> closeTimeSelector)
    {
        if (ticks == null || ticks.Length == 0)
        {
            return [];
        }

        var sortedTicks = isSortedByTime
            ? ticks
            : ticks.OrderBy(tick => tick.Time).ToArray();
        var candles = new List<IHistoricalCandle>();
        CandleBuilder? current = null;
        var currentBucket = DateTime.MinValue;

        foreach (var tick in sortedTicks)
        {
            var bucket = bucketSelector(tick);
            if (current == null || bucket != currentBucket)
            {
                if (current != null)
                {
                    // A bucket is closed as soon as the next one begins. Its close time is
                    // computed from the bucket start, not from its last tick.
                    candles.Add(current.ToCandle(closeTimeSelector(currentBucket)));
                }

                currentBucket = bucket;
                current = new CandleBuilder(bucket);
            }

            current.Add(tick);
        }

        // The last open candle has no later bucket to close it, so it is added after the loop.
        if (current != null)
        {
            candles.Add(current.ToCandle(closeTimeSelector(currentBucket)));
        }

        return candles;
    }

    /// <summary>
    /// Extracts the symbol name from a filename using the GalteVan naming convention.
    /// Filename format: "SYMBOL SESSION DAYSTART-DAYEND.Last.txt"
    /// Example: "ES 06-25 20250115-20250402.Last.txt" -> returns "ES 06-25"
    /// </summary>
    /// <param name="filePath">Full path to the tick file.</param>
    /// <returns>Extracted symbol name, or null if not detected.</returns>
    public static string? ExtractSymbolFromFilePath(string filePath)
    {
        var fileName = Path.GetFileNameWithoutExtension(filePath); // gives "ES 06-25 20250115-20250402.Last"
        return ExtractSymbolFromFileName(fileName);
    }

    /// <summary>
    /// Checks whether tick data already exists for a symbol under the current GalteVan data layout.
    /// </summary>
    public static bool HasExistingTickData(string providerName, string symbol, bool isTestMode = false)
    {
        // Looks only in tick folders: the provider's own folder and, for any other provider, the
        // legacy folder.
        return HasExistingImportData(providerName, symbol, includeMinuteBars: false, includeDayBars: false, isTestMode);
    }

    /// <summary>
    /// Checks whether the selected import output already exists for a symbol under the current GalteVan data layout.
    /// </summary>
    public static bool HasExistingImportData(string providerName, string symbol, bool includeMinuteBars, bool includeDayBars, bool isTestMode = false)
    {
        // A blank provider or symbol is reported as having no data instead of raising an
        // exception.
        if (string.IsNullOrWhiteSpace(providerName) || string.IsNullOrWhiteSpace(symbol))
        {
            return false;
        }

        // The tick folder is always checked, and the flags add the minute and day folders. These
        // match the paths GetTimeframePath gives for one-minute and day series.
        var timeframePaths = new List<string> { "tick" };
        if (includeMinuteBars)
        {
            timeframePaths.Add(Path.Combine("minute", "1"));
        }
        if (includeDayBars)
        {
            timeframePaths.Add("day");
        }

        // Returns true as soon as any candidate folder holds a .parquet or .csv file at its top
        // level. Subfolders are not searched, and other file types are ignored.
        return timeframePaths
            .SelectMany(timeframePath => GetDataSeriesDirectories(providerName, timeframePath, symbol, isTestMode))
            .Any(directory =>
                Directory.Exists(directory) &&
                (Directory.EnumerateFiles(directory, "*.parquet").Any() ||
                 Directory.EnumerateFiles(directory, "*.csv").Any()));
    }

    private static IEnumerable<string> GetDataSeriesDirectories(
        string providerName,
        string timeframePath,
        string symbol,
        bool isTestMode)
    {
        // The current layout is always yielded first. For any provider other than the imported
        // one, the imported provider's folder without the asset-class segment is checked too.
        // Example: provider "X", tick, symbol "ES" yields X/tick/ES and Historical Data/tick/ES
        // under the root.
        yield return GetDataSeriesDirectory(providerName, timeframePath, symbol, isTestMode);
        if (!string.Equals(providerName, ImportedHistoricalProvider, StringComparison.OrdinalIgnoreCase))
        {
            yield return GetLegacyDataSeriesDirectory(timeframePath, symbol, isTestMode);
        }
    }

    private static string GetDataSeriesDirectory(
        string providerName,
        string timeframePath,
        string symbol,
        bool isTestMode)
    {
        // The root is recomputed from Documents on each call instead of being read from the
        // instance field. This lets static callers resolve the same location as the constructor.
        var pathToHistoricalData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), HistoricalData);
        // Test data sits under a separate "test" folder, so test imports and normal imports write
        // to different paths.
        var providerDirectory = isTestMode
            ? Path.Combine(pathToHistoricalData, "test", providerName)
            : Path.Combine(pathToHistoricalData, providerName);
        // Example: provider "Historical Data", timeframe minute/1 and symbol "ES 06-25" give
        // Historical Data/futures/minute/1/ES 06-25 under the root. Other providers have no
        // "futures" segment.
        if (IsImportedHistoricalProvider(providerName))
        {
            return Path.Combine(providerDirectory, ImportedAssetClass, timeframePath, ReplaceSpecialSymbols(symbol));
        }

        return Path.Combine(providerDirectory, timeframePath, ReplaceSpecialSymbols(symbol));
    }

    private static string GetLegacyDataSeriesDirectory(string timeframePath, string symbol, bool isTestMode)
    {
        // Uses the same root and test handling as GetDataSeriesDirectory, but is fixed to the
        // legacy provider name and has no asset-class segment.
        var pathToHistoricalData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), HistoricalData);
        var providerDirectory = isTestMode
            ? Path.Combine(pathToHistoricalData, "test", LegacyImportedProvider)
            : Path.Combine(pathToHistoricalData, LegacyImportedProvider);
        return Path.Combine(providerDirectory, timeframePath, ReplaceSpecialSymbols(symbol));
    }

    private static bool IsImportedHistoricalProvider(string providerName)
    {
        // The comparison is case-insensitive, so "historical data" also selects the asset-class
        // layout.
        return string.Equals(providerName, ImportedHistoricalProvider, StringComparison.OrdinalIgnoreCase)
               || string.Equals(providerName, LegacyImportedProvider, StringComparison.OrdinalIgnoreCase);
    }

    private static string GetTimeframePath(DataSeriesType type, int value)
    {
        // A one-second series uses "second" alone, while one-minute and one-hour series keep a "1"
        // subfolder. Other values add their number, so Minute 5 gives minute/5. Unlisted types
        // fall back to the lower-case enum name.
        return type switch
        {
            DataSeriesType.Tick => "tick",
            DataSeriesType.Second => value == 1 ? "second" : Path.Combine("second", value.ToString()),
            DataSeriesType.Minute => value == 1 ? Path.Combine("minute", "1") : Path.Combine("minute", value.ToString()),
            DataSeriesType.Hour => value == 1 ? Path.Combine("hour", "1") : Path.Combine("hour", value.ToString()),
            DataSeriesType.Day => "day",
            DataSeriesType.Week => "week",
            DataSeriesType.Month => "month",
            _ => type.ToString().ToLowerInvariant()
        };
    }

    private static string? ExtractSymbolFromFileName(string? fileName)
    {
        // Null is returned only for a blank name, or for one with no tokens left. The suffix
        // removal below is case-sensitive and removes the text wherever it occurs in the name.
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        // Remove common suffixes (.Last, .Bid, .Ask)
        fileName = fileName.Replace(".Last", "").Replace(".Bid", "").Replace(".Ask", "");

        // Pattern: "SYMBOL SESSION_DAYSTART-DAYEND"
        // Examples:
        // "ES 06-25 20250115-20250402" -> "ES 06-25" (futures with session)
        // "GC 20250115-20250402" -> "GC" (futures)
        // "NQ.c.0 20250115-20250402" -> "NQ.c.0" (continuous contract with no spaces)

        var parts = fileName.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        // Example: "GC 20250115-20250402" splits into "GC" and "20250115-20250402". The second
        // token is 17 characters long, so the session rule does not apply and "GC" is returned.
        if (parts.Length >= 2)
        {
            // If second part looks like a session (e.g., "06-25"), symbol is first two parts
            var second = parts[1];
            // Any five-character token with a dash in the middle counts as a session, such as
            // "06-25". "06/25" does not match.
            if (second.Length == 5 && second[2] == '-')
            {
                return $"{parts[0]} {parts[1]}";
            }
        }

        // Default: symbol is the first token
        return parts.Length > 0 ? parts[0] : null;
    }

    private async Task<DateTime> SaveTickDataToFiles(
        DataSeriesParams dataSeriesParams,
        Tick[] ticks,
        bool isSortedByTime,
        string providerName,
        bool isTestMode,
        CancellationToken token)
    {
        // Ticks are passed on as candles through the shared save path, which puts Tick series into
        // year files named like 20250101.
        var candles = ticks.Cast<IHistoricalCandle>().ToList();
        return await SaveHistoricalCandlesToFiles(
            dataSeriesParams,
            candles,
            isSortedByTime,
            providerName,
            isTestMode,
            token,
            "Saving tick data...").ConfigureAwait(false);
    }

    private async Task<DateTime> SaveHistoricalCandlesToFiles(
        DataSeriesParams dataSeriesParams,
        IReadOnlyList<IHistoricalCandle> candles,
        bool isSortedByTime,
        string providerName,
        bool isTestMode,
        CancellationToken token,
        string progressMessage)
    {
        // Resolves the same folder layout as StreamTicksToFiles and creates it before any write.
        var timeframePath = GetTimeframePath(dataSeriesParams.DataSeriesType, dataSeriesParams.DataSeriesValue);
        var symbolSeriesTypeDirectory = GetDataSeriesDirectory(
            providerName,
            timeframePath,
            dataSeriesParams.Instrument.Symbol,
            isTestMode);

        Directory.CreateDirectory(symbolSeriesTypeDirectory);

        // Tick, Second and Minute series are stored as one file per UTC year. Every other type,
        // such as Day, is stored as one file per UTC day. The returned value is the start time to
        // record in metadata.
        return dataSeriesParams.DataSeriesType switch
        {
            DataSeriesType.Tick or DataSeriesType.Second or DataSeriesType.Minute =>
                await SaveCandlesToYearFiles(
                    symbolSeriesTypeDirectory,
                    dataSeriesParams,
                    candles,
                    isSortedByTime,
                    token,
                    progressMessage).ConfigureAwait(false),
            _ => await SaveCandlesToDayFiles(
                symbolSeriesTypeDirectory,
                dataSeriesParams,
                candles,
                isSortedByTime,
                token,
                progressMessage).ConfigureAwait(false)
        };
    }

    private async Task<DateTime> SaveCandlesToDayFiles(
        string symbolSeriesTypeDirectory,
        DataSeriesParams dataSeriesParams,
        IReadOnlyList<IHistoricalCandle> candles,
        bool isSortedByTime,
        CancellationToken token,
        string progressMessage)
    {
        // Groups by UTC date, the same day grouping used when streaming ticks. GroupBy keeps
        // groups in order of first appearance, so sorted input needs no extra ordering.
        var candleGroups = candles.GroupBy(candle => candle.Time.ToUniversalTime().Date);
        var groupedCandles = isSortedByTime
            ? candleGroups.ToList()
            : candleGroups.OrderBy(group => group.Key).ToList();
        // Max prevents a division by zero. With no groups the loop does not run and MinValue is
        // returned.
        var groupCount = Math.Max(1, groupedCandles.Count);
        var groupNumber = 1d;
        var periodStart = DateTime.MinValue;

        // Save each day individually
        foreach (var dayGroup in groupedCandles)
        {
            token.ThrowIfCancellationRequested();

            // Create filename for this day: "20250115"
            var dayFileBasePath = Path.Combine(symbolSeriesTypeDirectory, $"{dayGroup.Key:yyyyMMdd}");
            var dayMutexName = $"{dataSeriesParams.Instrument.Symbol}-{dataSeriesParams.DataSeries}-{dayGroup.Key:yyyyMMdd}";

            // Get all candles from this day
            var dayCandles = isSortedByTime
                ? dayGroup.ToList()
                : dayGroup.OrderBy(candle => candle.Time).ToList();

            // Merge with existing data and save
            MergeAndWriteCandles(dayFileBasePath, dayMutexName, dayCandles, dayGroup.Key);

            // Only the first group sets the start. Since groups are in date order, that is the
            // earliest candle, converted to UTC.
            if (periodStart == DateTime.MinValue)
            {
                periodStart = dayGroup.Min(candle => candle.Time.ToUniversalTime());
            }

            // Example: with 3 groups the reports are 33%, 66% and 100%.
            var percent = (int)(groupNumber / groupCount * 100);
            RaiseMessage(progressMessage, $"{percent}%");
            groupNumber++;

            await Task.Yield(); // Allow UI thread to process
        }

        return periodStart;
    }

    private async Task<DateTime> SaveCandlesToYearFiles(
        string symbolSeriesTypeDirectory,
        DataSeriesParams dataSeriesParams,
        IReadOnlyList<IHistoricalCandle> candles,
        bool isSortedByTime,
        CancellationToken token,
        string progressMessage)
    {
        // Groups by UTC year. Each year goes to one file named from the year, so 2025 gives
        // 20250101, and its mutex name ends the same way.
        var candleGroups = candles.GroupBy(candle => candle.Time.ToUniversalTime().Year);
        var groupedCandles = isSortedByTime
            ? candleGroups.ToList()
            : candleGroups.OrderBy(group => group.Key).ToList();
        var groupCount = Math.Max(1, groupedCandles.Count);
        var groupNumber = 1d;
        var periodStart = DateTime.MinValue;

        foreach (var candleGroup in groupedCandles)
        {
            token.ThrowIfCancellationRequested();

            var fileBasePath = Path.Combine(symbolSeriesTypeDirectory, $"{candleGroup.Key}0101");
            var mutexName = $"{dataSeriesParams.Instrument.Symbol}-{dataSeriesParams.DataSeries}-{candleGroup.Key}0101";
            var yearCandles = isSortedByTime
                ? candleGroup.ToList()
                : candleGroup.OrderBy(candle => candle.Time).ToList();

            // The period argument is used only in the merge status message.
            MergeAndWriteCandles(fileBasePath, mutexName, yearCandles, new DateTime(candleGroup.Key, 1, 1));

            if (periodStart == DateTime.MinValue)
            {
                periodStart = candleGroup.Min(candle => candle.Time.ToUniversalTime());
            }

            var percent = (int)(groupNumber / groupCount * 100);
            RaiseMessage(progressMessage, $"{percent}%");
            groupNumber++;

            await Task.Yield();
        }

        return periodStart;
    }

    /// <summary>
    /// Merges new candle data with existing data in storage and writes the combined data back.
    /// Existing data is read first, then merged with the new data.
    /// </summary>
    private void MergeAndWriteCandles(string fileBasePath, string mutexName, List<IHistoricalCandle> newCandles, DateTime period)
    {
        // If no stored data exists, the new candles are written in the order given, so callers
        // pass them already sorted by time.
        if (_marketDataStore.Exists(fileBasePath))
        {
            RaiseMessage($"Merging with existing data for {period:yyyy-MM-dd}...", "");
            // Read existing data and merge with new data (deduplicating by time)
            var existingCandles = _marketDataStore.Read(fileBasePath, mutexName);
            // Stored entries whose Time also occurs in the imported data are replaced by all
            // imported entries with that Time, so several ticks in the same second are kept.
            // Candles with other times are all kept, and the result is ordered by time again
            // before writing.
            var newTimes = new HashSet<DateTime>(newCandles.Where(candle => candle != null).Select(candle => candle.Time));
            newCandles = existingCandles
                .Where(candle => candle != null && !newTimes.Contains(candle.Time))
                .Concat(newCandles.Where(candle => candle != null))
                .OrderBy(candle => candle.Time)
                .ToList();
        }

        // Every caller builds the mutex name from symbol, series and file date. Reads and writes
        // for the same file therefore pass the same name to the store.
        _marketDataStore.Write(fileBasePath, newCandles, mutexName);
    }

    private async Task SaveMetaData(DataSeriesParams dataSeriesParams, DateTime periodStart,
        DateTime periodEnd, int dataProviderId, bool isTestMode, CancellationToken token)
    {
        // All database work here runs under a session-wide semaphore. A cancelled wait throws
        // before the try block, so Release runs only after a successful wait.
        await Session.DbSemaphoreSlim.WaitAsync(token);
        try
        {
            using var context = Session.Instance.DbContextFactory.GetContext();
            var repository = new DB.DAL.Repositories.MetaDatas.HistoricalMetaDataRepository(context);

            // Bar series keep one metadata row per symbol, provider, series and test flag, and
            // that row is widened to cover the new period. Tick series get one row per UTC day
            // instead, handled after this block.
            if (dataSeriesParams.DataSeriesType != DataSeriesType.Tick)
            {
                var savedMetaData = context.HistoricalMetaDatas.FirstOrDefault(x =>
                    x.Symbol == dataSeriesParams.Instrument.Symbol &&
                    x.DataType == "Candle" &&
                    x.DataProviderId == dataProviderId &&
                    x.DataSeriesValue == dataSeriesParams.DataSeriesValue &&
                    x.DataSeriesType == dataSeriesParams.DataSeriesType.ToString() &&
                    x.IsTest == isTestMode);

                if (savedMetaData == null)
                {
                    var historicalMetaData = new Model.Model.HistoricalMetaData
                    {
                        Symbol = dataSeriesParams.Instrument.Symbol,
                        DataProviderId = dataProviderId,
                        DataType = "Candle",
                        DataSeriesType = dataSeriesParams.DataSeriesType.ToString(),
                        DataSeriesValue = dataSeriesParams.DataSeriesValue,
                        PeriodStart = periodStart.ToUniversalTime(),
                        PeriodEnd = periodEnd.ToUniversalTime(),
                        IsTest = isTestMode
                    };
                    await repository.Add(historicalMetaData);
                }
                else
                {
                    var newPeriodStart = periodStart.ToUniversalTime();
                    var newPeriodEnd = periodEnd.ToUniversalTime();
                    // The stored range is only ever extended. Example: stored 2025-01-10 to
                    // 2025-01-20 plus new 2025-01-05 to 2025-01-15 gives 2025-01-05 to 2025-01-20.
                    if (newPeriodStart < savedMetaData.PeriodStart)
                    {
                        savedMetaData.PeriodStart = newPeriodStart;
                    }

                    if (newPeriodEnd > savedMetaData.PeriodEnd)
                    {
                        savedMetaData.PeriodEnd = newPeriodEnd;
                    }

                    await repository.Update(savedMetaData);
                }

                await repository.CompleteAsync();
                return;
            }

            // Tick rows also use DataType "Candle" and are told apart by DataSeriesType. All
            // existing rows for the series are loaded once and searched in memory inside the day
            // loop.
            var historicalMetaDatas = context.HistoricalMetaDatas.Where(x =>
                x.Symbol == dataSeriesParams.Instrument.Symbol &&
                x.DataType == "Candle" &&
                x.DataProviderId == dataProviderId &&
                x.DataSeriesValue == dataSeriesParams.DataSeriesValue &&
                x.DataSeriesType == dataSeriesParams.DataSeriesType.ToString() &&
                x.IsTest == isTestMode).ToList();

            // Example: start 2025-01-15 14:30 and end 2025-01-17 09:00 UTC visit the 15th, 16th
            // and 17th. Each missing day gets a row from 00:00:00 to 23:59:59.999 of that day.
            var currentDay = periodStart.ToUniversalTime().Date;
            var endDay = periodEnd.ToUniversalTime().Date;

            while (currentDay <= endDay)
            {
                // On cancellation the method returns without calling CompleteAsync. The semaphore
                // is still released by the finally block.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // A day counts as covered when an existing row starts on that date. The row's end
                // is not checked.
                var savedMetaData = historicalMetaDatas.FirstOrDefault(x => x.PeriodStart.Date == currentDay);
                if (savedMetaData == null)
                {
                    var historicalMetaData = new Model.Model.HistoricalMetaData
                    {
                        Symbol = dataSeriesParams.Instrument.Symbol,
                        DataProviderId = dataProviderId,
                        DataType = "Candle",
                        DataSeriesType = dataSeriesParams.DataSeriesType.ToString(),
                        DataSeriesValue = dataSeriesParams.DataSeriesValue,
                        PeriodStart = currentDay,
                        PeriodEnd = currentDay.AddDays(1).AddMilliseconds(-1),
                        IsTest = isTestMode
                    };
                    await repository.Add(historicalMetaData);
                }

                currentDay = currentDay.AddDays(1);
            }

            await repository.CompleteAsync();
        }
        finally
        {
            Session.DbSemaphoreSlim.Release();
        }
    }

    private string GetDataProviderName(int dataProviderId)
    {
        try
        {
            // A null provider or any exception falls back to the imported provider name.
            var provider = Session.Instance.GetDataProvider(dataProviderId);
            return provider?.Name ?? ImportedHistoricalProvider;
        }
        catch
        {
            return ImportedHistoricalProvider;
        }
    }

    private static string ReplaceSpecialSymbols(string value)
    {
        // Replaces characters that have a meaning in file paths, so "EUR/USD" becomes "EUR@USD".
        // Both the existence checks and the writes go through this, so they agree on folder names.
        return value.Replace('/', '@').Replace(':', '#');
    }

    private void RaiseMessage(string message, string subMessage)
    {
        // With no subscriber, messages are dropped.
        RaiseMessageEvent?.Invoke(this, new MessageEventArgs(message, subMessage));
    }

    private sealed class StreamingImportResult
    {
        public int TickCount { get; set; }
        /// <summary>
        /// Starts at MaxValue and MinValue so the first tick replaces both. With no ticks they keep
        /// these values, but ImportTickDataAsync returns before using them.
        /// </summary>
        public DateTime PeriodStart { get; set; } = DateTime.MaxValue;
        public DateTime PeriodEnd { get; set; } = DateTime.MinValue;
        public List<IHistoricalCandle> MinuteCandles { get; set; } = [];
        public List<IHistoricalCandle> DayCandles { get; set; } = [];
    }

    private sealed class ImportParseResult
    {
        public Tick[] Ticks { get; set; } = [];
        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }
        /// <summary>
        /// Tells later steps whether the parsed ticks are already in time order, so they can skip
        /// sorting.
        /// </summary>
        public bool IsSortedByTime { get; set; }
    }

    private sealed class StreamingGeneratedCandleAccumulator
    {
        /// <summary>
        /// A dictionary exists only for each requested bar type. Null means Add skips that type and
        /// its Get method returns an empty list.
        /// </summary>
        private readonly Dictionary<DateTime, CandleBuilder>? _dayBuilders;
        private readonly Dictionary<DateTime, CandleBuilder>? _minuteBuilders;

        public StreamingGeneratedCandleAccumulator(bool buildMinuteCandles, bool buildDayCandles)
        {
            _minuteBuilders = buildMinuteCandles ? [] : null;
            _dayBuilders = buildDayCandles ? [] : null;
        }

        public void Add(Tick? tick)
        {
            if (tick == null)
            {
                return;
            }

            if (_minuteBuilders != null)
            {
                // Buckets use the tick's own Time without UTC conversion, as BuildMinuteCandles
                // and BuildDayCandles do. Ticks may arrive in any order, because each bucket keeps
                // its own builder.
                var minute = new DateTime(tick.Time.Year, tick.Time.Month, tick.Time.Day, tick.Time.Hour, tick.Time.Minute, 0);
                AddToBucket(_minuteBuilders, minute, tick);
            }

            if (_dayBuilders != null)
            {
                AddToBucket(_dayBuilders, tick.Time.Date, tick);
            }
        }

        public List<IHistoricalCandle> GetMinuteCandles()
        {
            // The close time is one tick before the next minute, so bucket 09:30 closes at
            // 09:30:59.9999999.
            return ToCandles(_minuteBuilders, bucket => bucket.AddMinutes(1).AddTicks(-1));
        }

        public List<IHistoricalCandle> GetDayCandles()
        {
            return ToCandles(_dayBuilders, bucket => bucket.AddDays(1).AddTicks(-1));
        }

        private static void AddToBucket(
            Dictionary<DateTime, CandleBuilder> builders,
            DateTime bucket,
            Tick tick)
        {
            if (!builders.TryGetValue(bucket, out var builder))
            {
                builder = new CandleBuilder(bucket);
                builders[bucket] = builder;
            }

            builder.Add(tick);
        }

        private static List<IHistoricalCandle> ToCandles(
            Dictionary<DateTime, CandleBuilder>? builders,
            Func<DateTime, DateTime> closeTimeSelector)
        {
            if (builders == null || builders.Count == 0)
            {
                return [];
            }

            // Dictionary order is not relied on. Candles are returned sorted by bucket start.
            return builders
                .OrderBy(pair => pair.Key)
                .Select(pair => pair.Value.ToCandle(closeTimeSelector(pair.Key)))
                .Cast<IHistoricalCandle>()
                .ToList();
        }
    }

    private sealed class CandleBuilder
    {
        /// <summary>
        /// Bucket start, which becomes the candle's Time and EventTime.
        /// </summary>
        private readonly DateTime _time;
        /// <summary>
        /// Running sum of price times volume. ToCandle divides it by Volume to get the VWAP.
        /// </summary>
        private double _priceVolume;
        private DateTime _closeTime = DateTime.MinValue;
        /// <summary>
        /// Earliest and latest tick times seen, so Open and Close follow tick time, not the order
        /// ticks are added.
        /// </summary>
        private DateTime _openTime = DateTime.MaxValue;

        public CandleBuilder(DateTime time)
        {
            _time = time;
        }

        public string? Symbol { get; private set; }
        public double Open { get; private set; }
        public double High { get; private set; }
        public double Low { get; private set; }
        public double Close { get; private set; }
        public double Volume { get; private set; }
        public int Count { get; private set; }

        public void Add(Tick? tick)
        {
            if (tick == null)
            {
                return;
            }

            // The first tick sets open, high, low, close and both time bounds.
            if (Count == 0)
            {
                Symbol = tick.Symbol;
                Open = tick.Price;
                High = tick.Price;
                Low = tick.Price;
                _openTime = tick.Time;
                _closeTime = tick.Time;
            }
            else
            {
                // Only a strictly earlier time replaces the open, so among ticks sharing the
                // earliest time the first one added keeps it.
                if (tick.Time < _openTime)
                {
                    _openTime = tick.Time;
                    Open = tick.Price;
                }

                // Because of >=, among ticks sharing the latest time the last one added sets the
                // close.
                if (tick.Time >= _closeTime)
                {
                    _closeTime = tick.Time;
                    Close = tick.Price;
                }

                High = Math.Max(High, tick.Price);
                Low = Math.Min(Low, tick.Price);
            }

            if (Count == 0)
            {
                Close = tick.Price;
            }

            // Example: a tick at 100 with volume 2 and one at 102 with volume 1 give Volume 3 and
            // a price-volume sum of 302, so the VWAP is about 100.667.
            Volume += tick.TickVolume;
            _priceVolume += tick.Price * tick.TickVolume;
            Count++;
        }

        public IHistoricalCandle ToCandle(DateTime closeTime)
        {
            // When total volume is zero the VWAP falls back to Close instead of dividing by zero.
            // Every candle built here is marked closed.
            return new Candle
            {
                Symbol = Symbol,
                Time = _time,
                EventTime = _time,
                CloseTime = closeTime,
                Open = Open,
                High = High,
                Low = Low,
                Close = Close,
                Volume = Volume,
                Count = Count,
                VWAP = Volume > 0 ? _priceVolume / Volume : Close,
                IsClosed = true
            };
        }
    }
}
