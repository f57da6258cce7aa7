using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataCalc.Bars;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.Classes;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Storage;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Messages;

namespace GalteVan.Core.Managers;

/// <summary>
/// Loads the candles of a data series for a calculation: what the market-data store holds for the
/// context's connection (Documents\GalteVan\DB\HistoricalData, in the importer's layout), and what
/// the connection's client returns for the parts the store lacks. Downloaded candles are written
/// back to the store.
/// </summary>
public class HistoricalDataManager
{
    private static readonly string HistoricalData = Path.Combine("GalteVan", "DB", "HistoricalData");
    private const string ImportedProvider = "Historical Data";
    private const string ImportedAssetClass = "futures";
    /// <summary>
    /// Futures sessions open at 18:00 and close at 17:00, as the backtest date plan has them.
    /// </summary>
    private static readonly TimeSpan SessionOpen = TimeSpan.FromHours(18);
    private static readonly TimeSpan SessionClose = TimeSpan.FromHours(17);

    private readonly DataCalcContext _dataCalcContext;
    private readonly IMarketDataStore _store = MarketDataStoreFactory.CreateDefault();

    public HistoricalDataManager(DataCalcContext dataCalcContext)
    {
        _dataCalcContext = dataCalcContext;
    }

    public event EventHandler<MessageEventArgs> RaiseMessageEvent;

    /// <summary>
    /// Where the provider returns a candle for a time the store also holds, the provider's candle
    /// wins; off, the stored candle stays and the provider only fills missing times.
    /// </summary>
    public bool EnableProviderContinuityRepair { get; set; } = true;

    /// <summary>
    /// The candles of the series from PeriodStart (of a week or month, the open of its bar:
    /// RangeStart) to PeriodEnd (open times, both included), in time order. With readStoredData
    /// the store is read first; with downloadMissingData the connection is asked for the range
    /// before the first and from the last stored candle on, and with repairMissingCandleRanges for
    /// the gaps between stored candles longer than one bar.
    /// </summary>
    public async Task<List<IHistoricalCandle>> GetData(
        DataSeriesParams dataSeriesParams,
        CancellationToken token,
        bool readStoredData,
        bool repairMissingCandleRanges,
        bool downloadMissingData)
    {
        if (dataSeriesParams?.Instrument == null)
            throw new ArgumentException("The data series has no instrument.", nameof(dataSeriesParams));

        var end = dataSeriesParams.PeriodEnd;
        var connection = _dataCalcContext?.Connection;
        dataSeriesParams = BaseSeries(connection, dataSeriesParams, dataSeriesParams.PeriodStart, end);
        var start = RangeStart(dataSeriesParams, dataSeriesParams.PeriodStart);
        var byTime = new SortedDictionary<DateTime, IHistoricalCandle>();

        if (readStoredData)
        {
            RaiseMessage($"Reading stored data of {dataSeriesParams.DataSeriesName}...", $"{start:yyyy-MM-dd} - {end:yyyy-MM-dd}");
            foreach (var candle in ReadStored(connection, dataSeriesParams, start, end))
                byTime[candle.Time] = candle;
        }

        var interval = GetInterval(dataSeriesParams);
        var missing = new List<(DateTime Start, DateTime End)>();
        if (downloadMissingData)
        {
            if (byTime.Count == 0)
                missing.Add((start, end));
            else
            {
                // The range before the first stored bar, when that bar opens one bar after the start
                // or later, is asked through the end of its last slot;
                // a first bar made of stored parts that begin after it opens is held only in part,
                // and is asked for again through its end, as the last stored bar is.
                var first = byTime.Values.First();
                var inPart = first is AggregatedCandle { FirstPart: { } part } && part.Time > first.Time;
                if (inPart || first.Time > start && first.Time >= start + interval)
                    missing.Add((start, (inPart ? first.CloseTime : first.Time) - TimeSpan.FromTicks(1)));
                // The last stored bar is asked for again: it may have been stored while it formed.
                if (byTime.Keys.Last() < end)
                    missing.Add((byTime.Keys.Last(), end));
            }
        }

        if (repairMissingCandleRanges && interval > TimeSpan.Zero)
        {
            var times = byTime.Keys.ToList();
            for (var i = 1; i < times.Count; i++)
            {
                if (times[i] - times[i - 1] > interval)
                    missing.Add((times[i - 1] + interval, times[i] - interval));
            }
        }

        var client = connection?.Client;
        var downloaded = new List<IHistoricalCandle>();
        foreach (var range in missing)
        {
            if (token.IsCancellationRequested || client == null)
                break;

            var request = client.GetHistoricalDataRequest(dataSeriesParams, range.Start, range.End);
            if (request == null)
                break;

            RaiseMessage($"Downloading {dataSeriesParams.DataSeriesName} from {connection.Name}...", $"{range.Start:yyyy-MM-dd HH:mm} - {range.End:yyyy-MM-dd HH:mm}");
            try
            {
                var response = await client.GetHistoricalData(request).ConfigureAwait(false) as HistoricalDataResponse;
                downloaded.AddRange((response?.Candles ?? new List<IHistoricalCandle>())
                    .Where(candle => candle != null && candle.Time >= range.Start && candle.Time <= range.End));
            }
            catch (Exception e)
            {
                LogController.Print($"Historical data of {dataSeriesParams.DataSeriesName} from {connection.Name} could not be loaded: {e.Message}", true);
                RaiseMessage($"Download of {dataSeriesParams.DataSeriesName} failed", e.Message);
            }
        }

        if (downloaded.Count > 0)
        {
            foreach (var candle in downloaded)
            {
                if (EnableProviderContinuityRepair || !byTime.ContainsKey(candle.Time))
                    byTime[candle.Time] = candle;
            }

            WriteStored(connection, dataSeriesParams, downloaded);
        }

        RaiseMessage($"Loaded {byTime.Count:N0} candles of {dataSeriesParams.DataSeriesName}", string.Empty);
        return byTime.Values.ToList();
    }

    /// <summary>
    /// The candles the store holds for the series from start to end: the series' own files (time
    /// bars closing one bar length after they open), and for seconds, minutes and hours, for days
    /// longer than 1, and for weeks and months, the 1-minute (1-second, 1-day) files made into bars
    /// of the series' length, which a closed bar of its own files replaces. The connection's
    /// provider folder is read first, then the imported-data folder; times already read are not
    /// read again. A series of another bar type reads its base data (BaseSeries).
    /// </summary>
    internal static IReadOnlyList<IHistoricalCandle> ReadStored(
        IConnection connection,
        DataSeriesParams dataSeriesParams,
        DateTime start,
        DateTime end)
    {
        dataSeriesParams = BaseSeries(connection, dataSeriesParams, start, end);
        var store = MarketDataStoreFactory.CreateDefault();
        var type = dataSeriesParams.DataSeriesType;
        var value = Math.Max(1, dataSeriesParams.DataSeriesValue);
        var length = BarLength(dataSeriesParams) ?? TimeSpan.Zero;
        var own = ReadSeries(store, connection, dataSeriesParams.Instrument.Symbol, type, value, start, end);
        var calendar = type is DataSeriesType.Day or DataSeriesType.Week or DataSeriesType.Month;
        // The store keeps open times only; a time bar closes one bar length later (weeks and
        // months by the calendar).
        foreach (var candle in own.Where(candle => (length > TimeSpan.Zero || type == DataSeriesType.Month) && candle.CloseTime <= candle.Time))
            candle.CloseTime = type == DataSeriesType.Month ? candle.Time.AddMonths(value) : candle.Time + length;
        var baseType = type == DataSeriesType.Second ? type : calendar ? DataSeriesType.Day : DataSeriesType.Minute;
        if (!(type is DataSeriesType.Second or DataSeriesType.Minute or DataSeriesType.Hour or DataSeriesType.Week or DataSeriesType.Month || calendar && value > 1) || type == baseType && value == 1)
            return own;

        var months = BarMonths(dataSeriesParams);
        var baseCandles = ReadSeries(store, connection, dataSeriesParams.Instrument.Symbol, baseType, 1, start, months > 0 ? end.AddMonths(months) : end + length);
        var made = Aggregate(baseCandles, length, months)
            .Where(candle => candle.Time >= start && candle.Time <= end)
            .ToDictionary(candle => candle.Time);
        // A bar of the series' own files stored while it formed gives way to the bar made.
        foreach (var candle in own.Where(candle => candle.IsClosed || !made.ContainsKey(candle.Time)))
            made[candle.Time] = candle;
        return made.Values.OrderBy(candle => candle.Time).ToList();
    }

    /// <summary>
    /// A series of a bar type other than Time is built by its bar builder from base data, as the
    /// chart builds it, and so is loaded, downloaded and stored as that base data: a time-based
    /// builder (Heiken Ashi, ...) builds from time bars of the series' own length; the others
    /// (range, renko, volume, ...) from data never aggregated: the stored ticks where the builder
    /// is built from ticks and the store holds ticks in the range, else 1-minute bars.
    /// </summary>
    private static DataSeriesParams BaseSeries(IConnection connection, DataSeriesParams dataSeriesParams, DateTime start, DateTime end)
    {
        if (dataSeriesParams.BarType == BarType.Time)
            return dataSeriesParams;

        var metadata = BarBuilderRegistry.FindDescriptor(dataSeriesParams)?.Metadata;
        var timeBased = metadata?.IsTimeBased == true;
        var fromTicks = metadata?.BuiltFrom == DataSeriesType.Tick &&
                        ReadSeries(MarketDataStoreFactory.CreateDefault(), connection, dataSeriesParams.Instrument.Symbol, DataSeriesType.Tick, 1, start, end).Count > 0;
        return new DataSeriesParams
        {
            Instrument = dataSeriesParams.Instrument,
            DataSeriesType = timeBased ? dataSeriesParams.DataSeriesType : fromTicks ? DataSeriesType.Tick : DataSeriesType.Minute,
            DataSeriesValue = timeBased ? dataSeriesParams.DataSeriesValue : 1,
            PeriodStart = dataSeriesParams.PeriodStart,
            PeriodEnd = dataSeriesParams.PeriodEnd,
            ContinuousFuturesMergeMode = dataSeriesParams.ContinuousFuturesMergeMode,
            HistoricalFillModel = dataSeriesParams.HistoricalFillModel
        };
    }

    /// <summary>
    /// The store covers a request that starts while futures trade no session (Friday from the 17:00 close until the Sunday 18:00
    /// open) when its data begins by the next session open, within tolerance.
    /// </summary>
    public static bool IsRithmicCacheStartCovered(DateTime requestedStart, DateTime loadedStart, TimeSpan tolerance)
    {
        if (loadedStart <= requestedStart + tolerance)
            return true;

        var nextOpen = NextSessionOpen(requestedStart);
        return nextOpen.HasValue && loadedStart <= nextOpen.Value + tolerance;
    }

    /// <summary>
    /// The store covers a request that ends while futures trade no session when its data reaches
    /// the last session close before it, within tolerance.
    /// </summary>
    public static bool IsRithmicCacheEndCovered(DateTime requestedEnd, DateTime loadedEnd, TimeSpan tolerance)
    {
        if (loadedEnd >= requestedEnd - tolerance)
            return true;

        var lastClose = LastSessionClose(requestedEnd);
        return lastClose.HasValue && loadedEnd >= lastClose.Value - tolerance;
    }

    /// <summary>
    /// The Sunday 18:00 open after a moment of the weekend closure; null while sessions trade.
    /// </summary>
    private static DateTime? NextSessionOpen(DateTime time)
    {
        return time.DayOfWeek switch
        {
            DayOfWeek.Friday when time.TimeOfDay >= SessionClose => time.Date.AddDays(2).Add(SessionOpen),
            DayOfWeek.Saturday => time.Date.AddDays(1).Add(SessionOpen),
            DayOfWeek.Sunday when time.TimeOfDay < SessionOpen => time.Date.Add(SessionOpen),
            _ => null
        };
    }

    /// <summary>
    /// The Friday 17:00 close before a moment of the weekend closure; null while sessions trade.
    /// </summary>
    private static DateTime? LastSessionClose(DateTime time)
    {
        return time.DayOfWeek switch
        {
            DayOfWeek.Friday when time.TimeOfDay >= SessionClose => time.Date.Add(SessionClose),
            DayOfWeek.Saturday => time.Date.AddDays(-1).Add(SessionClose),
            DayOfWeek.Sunday when time.TimeOfDay < SessionOpen => time.Date.AddDays(-2).Add(SessionClose),
            _ => null
        };
    }

    private static List<IHistoricalCandle> ReadSeries(
        IMarketDataStore store,
        IConnection connection,
        string symbol,
        DataSeriesType type,
        int value,
        DateTime start,
        DateTime end)
    {
        var byTime = new SortedDictionary<DateTime, IHistoricalCandle>();
        foreach (var directory in GetSeriesDirectories(connection, symbol, type, value).Where(Directory.Exists))
        {
            var bases = Directory.EnumerateFiles(directory)
                .Where(file => file.EndsWith(".parquet", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                .Select(file => Path.Combine(directory, Path.GetFileNameWithoutExtension(file)))
                .Distinct()
                .Where(path => CoversRange(Path.GetFileName(path), type, start, end))
                .OrderBy(path => path, StringComparer.Ordinal);
            foreach (var basePath in bases)
            {
                foreach (var candle in store.Read(basePath, MutexName(symbol, type, value, basePath)))
                {
                    if (candle != null && candle.Time >= start && candle.Time <= end)
                        byTime.TryAdd(candle.Time, candle);
                }
            }
        }

        return byTime.Values.ToList();
    }

    /// <summary>
    /// Files are named by the day they hold (ticks, days) or by 1 January of the year they hold
    /// (seconds, minutes, hours); the importer names them by the UTC date of its times taken as
    /// local, so a file may hold times of the day before or after its own, and those are read too.
    /// </summary>
    private static bool CoversRange(string name, DataSeriesType type, DateTime start, DateTime end)
    {
        if (!DateTime.TryParseExact(name, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var first))
            return false;

        var last = IsYearFile(type) ? first.AddYears(1) : first.AddDays(1);
        return first.AddDays(-1) <= end && last.AddDays(1) > start.Date;
    }

    private static bool IsYearFile(DataSeriesType type) =>
        type is DataSeriesType.Second or DataSeriesType.Minute or DataSeriesType.Hour;

    private void WriteStored(IConnection connection, DataSeriesParams dataSeriesParams, IReadOnlyList<IHistoricalCandle> candles)
    {
        var type = dataSeriesParams.DataSeriesType;
        var value = Math.Max(1, dataSeriesParams.DataSeriesValue);
        var directory = GetSeriesDirectories(connection, dataSeriesParams.Instrument.Symbol, type, value).First();
        Directory.CreateDirectory(directory);
        foreach (var group in candles.GroupBy(candle => IsYearFile(type) ? new DateTime(candle.Time.Year, 1, 1) : candle.Time.Date))
        {
            var basePath = Path.Combine(directory, group.Key.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            var mutexName = MutexName(dataSeriesParams.Instrument.Symbol, type, value, basePath);
            var merged = new SortedDictionary<DateTime, IHistoricalCandle>();
            foreach (var stored in _store.Read(basePath, mutexName))
                merged[stored.Time] = stored;
            foreach (var candle in group)
            {
                if (EnableProviderContinuityRepair || !merged.ContainsKey(candle.Time))
                    merged[candle.Time] = candle;
            }

            _store.Write(basePath, merged.Values, mutexName);
        }
    }

    /// <summary>
    /// The folders of a series: the connection's provider folder (for imported data with its
    /// "futures" level), then the imported-data folder without it.
    /// </summary>
    private static IEnumerable<string> GetSeriesDirectories(IConnection connection, string symbol, DataSeriesType type, int value)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), HistoricalData);
        if (connection?.Client?.IsTestMode == true)
            root = Path.Combine(root, "test");

        var provider = string.IsNullOrWhiteSpace(connection?.DataProvider) ? ImportedProvider : connection.DataProvider;
        var timeframe = GetTimeframePath(type, value);
        var folderSymbol = symbol.Replace('/', '@').Replace(':', '#');
        if (string.Equals(provider, ImportedProvider, StringComparison.OrdinalIgnoreCase))
            yield return Path.Combine(root, provider, ImportedAssetClass, timeframe, folderSymbol);
        else
            yield return Path.Combine(root, provider, timeframe, folderSymbol);

        yield return Path.Combine(root, ImportedProvider, timeframe, folderSymbol);
    }

    private static string GetTimeframePath(DataSeriesType type, int value)
    {
        return type switch
        {
            DataSeriesType.Tick => "tick",
            DataSeriesType.Second => value == 1 ? "second" : Path.Combine("second", value.ToString(CultureInfo.InvariantCulture)),
            DataSeriesType.Minute => Path.Combine("minute", value.ToString(CultureInfo.InvariantCulture)),
            DataSeriesType.Hour => Path.Combine("hour", value.ToString(CultureInfo.InvariantCulture)),
            DataSeriesType.Day => value == 1 ? "day" : Path.Combine("day", value.ToString(CultureInfo.InvariantCulture)),
            DataSeriesType.Week => value == 1 ? "week" : Path.Combine("week", value.ToString(CultureInfo.InvariantCulture)),
            DataSeriesType.Month => value == 1 ? "month" : Path.Combine("month", value.ToString(CultureInfo.InvariantCulture)),
            _ => type.ToString().ToLowerInvariant()
        };
    }

    private static string MutexName(string symbol, DataSeriesType type, int value, string basePath) =>
        $"{symbol}-{value}{type}-{Path.GetFileName(basePath)}";

    private static TimeSpan GetInterval(DataSeriesParams dataSeriesParams) =>
        DataCalcContext.GetBarDuration(dataSeriesParams) ?? TimeSpan.Zero;

    /// <summary>
    /// The length of the series' bars where it is fixed: weeks of 7 days each, else
    /// GetBarDuration's (none for months).
    /// </summary>
    internal static TimeSpan? BarLength(DataSeriesParams dataSeriesParams) =>
        dataSeriesParams.DataSeriesType == DataSeriesType.Week ? TimeSpan.FromDays(7 * Math.Max(1, dataSeriesParams.DataSeriesValue)) : DataCalcContext.GetBarDuration(dataSeriesParams);

    /// <summary>
    /// Bars of interval length from finer bars: each bar starts at its slot (the open time rounded
    /// down to the length; with months, the first month of its group of months in the year) and
    /// takes the first open, the highest high, the lowest low, the last close and the sums of the
    /// volumes and counts, and keeps its first and last finer bars (FirstPart, LastPart). The last
    /// bar is closed only when its last part is closed and closes with it, or it closed by closedBy
    /// (the moment the parts were taken at: the playback's replay moment); else it was still
    /// forming when the parts were taken.
    /// </summary>
    internal static IEnumerable<IHistoricalCandle> Aggregate(IReadOnlyList<IHistoricalCandle> candles, TimeSpan interval, int months = 0, DateTime closedBy = default)
    {
        foreach (var group in candles.GroupBy(candle => Slot(candle.Time, interval, months)))
        {
            var parts = group.ToList();
            var closeTime = months > 0 ? group.Key.AddMonths(months) : group.Key + interval;
            yield return new AggregatedCandle
            {
                FirstPart = parts[0],
                LastPart = parts[^1],
                Symbol = parts[0].Symbol,
                Time = group.Key,
                EventTime = group.Key,
                CloseTime = closeTime,
                Open = parts[0].Open,
                High = parts.Max(part => part.High),
                Low = parts.Min(part => part.Low),
                Close = parts[^1].Close,
                Volume = parts.Sum(part => part.Volume),
                BidVolume = parts.Sum(part => part.BidVolume),
                AskVolume = parts.Sum(part => part.AskVolume),
                Count = parts.Sum(part => part.Count),
                IsClosed = parts[^1].IsClosed && (parts[^1] != candles[^1] || parts[^1].CloseTime >= closeTime || closeTime <= closedBy)
            };
        }
    }

    /// <summary>
    /// The open of the bar that time falls in: time rounded down to the length (weeks from a
    /// Monday, as 0001-01-01 was one), or with months the 1st of its group of months in the year.
    /// </summary>
    internal static DateTime Slot(DateTime time, TimeSpan interval, int months) => months > 0
        ? new DateTime(time.Year, (time.Month - 1) / months * months + 1, 1, 0, 0, 0, time.Kind)
        : new DateTime(time.Ticks - time.Ticks % interval.Ticks, time.Kind);

    /// <summary>
    /// Where the range of a series from start begins: of a week or month series, at the open of
    /// the bar start falls in (Slot), so the bar under way at start is loaded whole; else at start.
    /// </summary>
    public static DateTime RangeStart(DataSeriesParams dataSeriesParams, DateTime start) =>
        dataSeriesParams.DataSeriesType is DataSeriesType.Week or DataSeriesType.Month ? Slot(start, BarLength(dataSeriesParams) ?? TimeSpan.Zero, BarMonths(dataSeriesParams)) : start;

    /// <summary>
    /// The number of months of a month series' bars; 0 for other series.
    /// </summary>
    internal static int BarMonths(DataSeriesParams dataSeriesParams) =>
        dataSeriesParams.DataSeriesType == DataSeriesType.Month ? Math.Max(1, dataSeriesParams.DataSeriesValue) : 0;

    /// <summary>
    /// A bar made of finer bars, with the first and the last of them.
    /// </summary>
    internal sealed class AggregatedCandle : Candle
    {
        public IHistoricalCandle FirstPart { get; set; }

        public IHistoricalCandle LastPart { get; set; }
    }

    private void RaiseMessage(string message, string subMessage)
    {
        RaiseMessageEvent?.Invoke(this, new MessageEventArgs(message, subMessage));
    }
}
