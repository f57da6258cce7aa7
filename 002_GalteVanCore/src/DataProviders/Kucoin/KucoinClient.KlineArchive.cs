/*
 * Lists and reads the daily kline zip archives and merges candle sets for historical requests, and
 * manages live kline WebSocket subscriptions for the same client. Archive listings come back as
 * paged S3-style XML, whose keys map to dates through the same symbol-interval-date file name used
 * to build archive URLs and local cache paths. Candles parsed from the zips are deduplicated per
 * timestamp, and the gap finders report which ranges still lack data. Live subscriptions share
 * concurrent dictionaries keyed by the live key. SubscribeToLive registers callbacks and state,
 * then EnsureLiveKlineSubscription starts a single reconnecting worker for each key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.Kucoin.Websockets;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Kucoin;

public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IOrderRoutingCapabilities, IClientOrderReconciliationProvider
{
	/// <summary>
	/// Holds PublicHttpSemaphore across both the slot wait and the request, so public archive calls
	/// run one at a time with the spacing set by ScheduleNextPublicHttpRequest. A non-success
	/// status, or any exception other than cancellation, is logged and returned as
	/// KucoinArchiveIndexPage.Failed. Cancellation reaches the caller.
	/// </summary>
	private async Task<KucoinArchiveIndexPage> GetKucoinArchiveIndexPage(string url, CancellationToken cancellationToken)
	{
		try
		{
			await PublicHttpSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				await WaitForPublicHttpSlot(cancellationToken).ConfigureAwait(false);
				using HttpResponseMessage response = await _httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
				string xml = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
				// The next slot is scheduled after the body is read and before the status check,
				// so failed responses still use up the spacing.
				ScheduleNextPublicHttpRequest(PublicHttpRequestSpacing);

				if (!response.IsSuccessStatusCode)
				{
					LogController.PrintDebug($"[KUCOIN] Historical archive index unavailable: {(int)response.StatusCode} {response.ReasonPhrase} {url}");
					return KucoinArchiveIndexPage.Failed;
				}

				return ParseKucoinArchiveIndexPage(xml, url);
			}
			finally
			{
				PublicHttpSemaphore.Release();
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			LogController.PrintDebug($"[KUCOIN] Historical archive index request failed: {ex.Message} {url}");
			return KucoinArchiveIndexPage.Failed;
		}
	}

	/// <summary>
	/// Elements are matched by local name, so an XML namespace on the listing does not hide them.
	/// Blank keys are dropped. IsTruncated is true only when its text equals "true", ignoring case,
	/// and a missing element counts as false. Both cursor kinds are captured because
	/// BuildKucoinArchiveIndexUrl can page with either one. Malformed XML is logged and returned as
	/// Failed instead of being thrown.
	/// </summary>
	private static KucoinArchiveIndexPage ParseKucoinArchiveIndexPage(string xml, string url)
	{
		try
		{
			XDocument document = XDocument.Parse(xml);
			List<string> keys = document.Descendants()
				.Where(element => element.Name.LocalName == "Key")
				.Select(element => element.Value)
				.Where(value => !string.IsNullOrWhiteSpace(value))
				.ToList();

			string? truncatedValue = document.Descendants()
				.FirstOrDefault(element => element.Name.LocalName == "IsTruncated")
				?.Value;
			string? continuationToken = document.Descendants()
				.FirstOrDefault(element => element.Name.LocalName == "NextContinuationToken")
				?.Value;
			string? nextMarker = document.Descendants()
				.FirstOrDefault(element => element.Name.LocalName == "NextMarker")
				?.Value;

			return new KucoinArchiveIndexPage
			{
				Success = true,
				Keys = keys,
				IsTruncated = string.Equals(truncatedValue, "true", StringComparison.OrdinalIgnoreCase),
				NextContinuationToken = continuationToken,
				NextMarker = nextMarker
			};
		}
		catch (Exception ex)
		{
			LogController.PrintDebug($"[KUCOIN] Historical archive index parse failed: {ex.Message} {url}");
			return KucoinArchiveIndexPage.Failed;
		}
	}

	/// <summary>
	/// A missing or blank path yields an empty sequence. Otherwise every .csv entry is read line by
	/// line. Lines that TryParseKucoinArchiveKline rejects are skipped. If the zip fails partway
	/// through, the failure is logged and the candles collected so far are still returned.
	/// </summary>
	private static IEnumerable<IHistoricalCandle> ParseKucoinArchiveKlineZip(string archiveFile, string symbol, KucoinMarketType marketType, TimeSpan interval, bool calendarMonth, DateTime start, DateTime end)
	{
		if (string.IsNullOrWhiteSpace(archiveFile) || !File.Exists(archiveFile))
			return Enumerable.Empty<IHistoricalCandle>();

		List<IHistoricalCandle> output = new();
		try
		{
			using FileStream fileStream = File.OpenRead(archiveFile);
			using ZipArchive archive = new(fileStream, ZipArchiveMode.Read);
			foreach (ZipArchiveEntry entry in archive.Entries)
			{
				if (!entry.FullName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
					continue;

				using Stream entryStream = entry.Open();
				using StreamReader reader = new(entryStream);
				while (!reader.EndOfStream)
				{
					string? line = reader.ReadLine();
					if (!TryParseKucoinArchiveKline(line, symbol, marketType, interval, calendarMonth, start, end, out IHistoricalCandle? candle))
						continue;
					output.Add(candle!);
				}
			}
		}
		catch (Exception ex)
		{
			LogController.PrintDebug($"[KUCOIN] Historical archive parse failed for {Path.GetFileName(archiveFile)}: {ex.Message}");
		}

		return output;
	}

	/// <summary>
	/// Blank lines and a header row beginning with "time," are rejected. A row needs at least six
	/// columns, and any extra columns are ignored. Rows that fail numeric parsing, IsValidOhlc, or
	/// the inclusive start/end window produce no candle.
	/// </summary>
	private static bool TryParseKucoinArchiveKline(string? line, string symbol, KucoinMarketType marketType, TimeSpan interval, bool calendarMonth, DateTime start, DateTime end, out IHistoricalCandle? candle)
	{
		candle = null;
		if (string.IsNullOrWhiteSpace(line) || line.StartsWith("time,", StringComparison.OrdinalIgnoreCase))
			return false;

		string[] columns = line.Split(',');
		if (columns.Length < 6)
			return false;
		if (!long.TryParse(columns[0], NumberStyles.Any, CultureInfo.InvariantCulture, out long rawTime))
			return false;
		if (!TryParseDouble(columns[1], out double csvFirst)
			|| !TryParseDouble(columns[2], out double csvSecond)
			|| !TryParseDouble(columns[3], out double csvThird)
			|| !TryParseDouble(columns[4], out double csvFourth)
			|| !TryParseDouble(columns[5], out double volume))
			return false;

		// Spot archives ship the order (time, open, close, high, low, volume); derivative bundles ship (time, open, high, low, close, volume).
		bool spot = marketType == KucoinMarketType.Spot;
		double open = csvFirst;
		double close = spot ? csvSecond : csvFourth;
		double high = spot ? csvThird : csvSecond;
		double low = spot ? csvFourth : csvThird;
		// Only non-spot rows get this second reading. If IsValidOhlc rejects the derivative column
		// order, the spot order is tried instead. Spot rows are checked once.
		if (!IsValidOhlc(open, high, low, close) && !spot)
		{
			// Fall back to the spot column order.
			(close, high, low) = (csvSecond, csvThird, csvFourth);
		}
		if (!IsValidOhlc(open, high, low, close))
			return false;

		// Values of at least 100000000000 are read as milliseconds and smaller values as seconds.
		// For example, 1700000000 is parsed as seconds, while 1700000000000 is above the threshold
		// and parsed as milliseconds.
		DateTime time = rawTime >= 100000000000L
			? DateTimeOffset.FromUnixTimeMilliseconds(rawTime).UtcDateTime
			: DateTimeOffset.FromUnixTimeSeconds(rawTime).UtcDateTime;
		if (time < start || time > end)
			return false;

		// The archive sequence tag is what SelectPreferredHistoricalCandle ranks first. CloseTime
		// adds one calendar month when calendarMonth is set, and adds the fixed interval
		// otherwise.
		candle = new HistoricalCandle
		{
			Symbol = symbol,
			Time = time,
			EventTime = time,
			CloseTime = calendarMonth ? time.AddMonths(1) : time.Add(interval),
			Sequence = KucoinArchiveSequence,
			Open = open,
			High = high,
			Low = low,
			Close = close,
			Volume = volume,
			Count = null,
			IsClosed = true
		};
		return true;
	}

	/// <summary>
	/// Invariant culture keeps '.' as the decimal separator whatever the machine locale is.
	/// </summary>
	private static bool TryParseDouble(string? value, out double result)
		=> double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result);

	/// <summary>
	/// Yields each UTC calendar day touched by the half-open range [start, end), stopping at today.
	/// Subtracting one tick keeps an end exactly at midnight from adding the next day. For example,
	/// a start at 10:00 on day D and an end at midnight after D+1 yield D and D+1.
	/// </summary>
	private static IEnumerable<DateTime> EnumerateArchiveDates(DateTime start, DateTime end)
	{
		if (end <= start)
			yield break;

		DateTime cursor = EnsureUtc(start).Date;
		DateTime lastDate = EnsureUtc(end).AddTicks(-1).Date;
		DateTime today = DateTime.UtcNow.Date;

		while (cursor <= lastDate && cursor <= today)
		{
			yield return cursor;
			cursor = cursor.AddDays(1);
		}
	}

	/// <summary>
	/// Only Futures takes the futures naming, and every other market type goes through the spot
	/// rules.
	/// </summary>
	private static string? ResolveKucoinArchiveSymbol(string? symbol, KucoinMarketType marketType)
	{
		return marketType == KucoinMarketType.Futures
			? ResolveKucoinArchiveFuturesSymbol(symbol)
			: ResolveKucoinArchiveSpotSymbol(symbol);
	}

	/// <summary>
	/// Trims and uppercases the symbol, then swaps a leading XBT for BTC. For example, "xbtusdtm"
	/// becomes "BTCUSDTM". Null or blank input comes back without the swap.
	/// </summary>
	private static string? ResolveKucoinArchiveFuturesSymbol(string? symbol)
	{
		string? normalized = symbol?.Trim().ToUpperInvariant();
		if (string.IsNullOrWhiteSpace(normalized))
			return normalized;

		// The archive path uses BTC where the futures symbol uses XBT.
		return normalized.StartsWith("XBT", StringComparison.OrdinalIgnoreCase)
			? "BTC" + normalized.Substring(3)
			: normalized;
	}

	/// <summary>
	/// Removes '-', '/' and '_' and uppercases the result, so "btc-usdt" and "BTC/USDT" both become
	/// "BTCUSDT".
	/// </summary>
	private static string? ResolveKucoinArchiveSpotSymbol(string? symbol)
	{
		string? normalized = symbol?.Trim().Replace("-", string.Empty).Replace("/", string.Empty).Replace("_", string.Empty).ToUpperInvariant();
		return string.IsNullOrWhiteSpace(normalized) ? normalized : normalized;
	}

	/// <summary>
	/// Granularities below 1 are clamped to 1 and map to "1m". Any value not listed here, such as
	/// 10, returns null, meaning the timeframe has no archive name.
	/// </summary>
	private static string? GetKucoinArchiveInterval(int granularityMinutes)
	{
		return Math.Max(1, granularityMinutes) switch
		{
			1 => "1m",
			3 => "3m",
			5 => "5m",
			15 => "15m",
			30 => "30m",
			60 => "1h",
			120 => "2h",
			240 => "4h",
			360 => "6h",
			480 => "8h",
			720 => "12h",
			1440 => "1d",
			_ => null
		};
	}

	private static string BuildKucoinArchiveKlineUrl(KucoinMarketType marketType, string archiveSymbol, string archiveInterval, DateTime date)
    {
        return BuildKucoinArchiveUrl(BuildKucoinArchiveKlineKey(marketType, archiveSymbol, archiveInterval, date));
    }

    /// <summary>
    /// For spot BTCUSDT at 1m, this produces "data/spot/daily/klines/BTCUSDT/1m/BTCUSDT-1m-"
    /// followed by the yyyy-MM-dd date and ".zip". The file name repeats the symbol and interval
    /// that are already in the prefix.
    /// </summary>
    private static string BuildKucoinArchiveKlineKey(KucoinMarketType marketType, string archiveSymbol, string archiveInterval, DateTime date)
    {
        return $"{BuildKucoinArchiveKlinePrefix(marketType, archiveSymbol, archiveInterval)}{archiveSymbol}-{archiveInterval}-{date:yyyy-MM-dd}.zip";
    }

    private static string BuildKucoinArchiveKlinePrefix(KucoinMarketType marketType, string archiveSymbol, string archiveInterval)
    {
        string marketSegment = marketType == KucoinMarketType.Futures ? "futures" : "spot";
        return $"data/{marketSegment}/daily/klines/{archiveSymbol}/{archiveInterval}/";
    }

    /// <summary>
    /// An absolute URL is returned unchanged. A relative key is percent-escaped and its escaped
    /// slashes are turned back into '/', so the path segments survive under ArchiveBaseUrl.
    /// </summary>
    private static string BuildKucoinArchiveUrl(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        if (Uri.TryCreate(key, UriKind.Absolute, out _))
            return key;

        return ArchiveBaseUrl + "/" + Uri.EscapeDataString(key).Replace("%2F", "/");
    }

    /// <summary>
    /// With useListType2 the listing is paged by continuation-token, and otherwise by marker. The
    /// cursor must come from the matching field of the previous KucoinArchiveIndexPage. The prefix
    /// is fully escaped in the query, so its slashes go out as %2F.
    /// </summary>
    private static string BuildKucoinArchiveIndexUrl(string prefix, string cursor, bool useListType2)
    {
        string query = useListType2
            ? $"list-type=2&prefix={Uri.EscapeDataString(prefix)}&max-keys={KucoinArchiveIndexMaxKeys}"
            : $"prefix={Uri.EscapeDataString(prefix)}&max-keys={KucoinArchiveIndexMaxKeys}";

        if (!string.IsNullOrWhiteSpace(cursor))
            query += useListType2 ? "&continuation-token=" + Uri.EscapeDataString(cursor) : "&marker=" + Uri.EscapeDataString(cursor);

        return ArchiveBaseUrl + "/?" + query;
    }

    /// <summary>
    /// Reads the date from the file name part of a listing key. The name must start with
    /// symbol-interval- (ignoring case) and be followed by a yyyy-MM-dd date, and the key must end
    /// in .zip. Keys for other symbols or intervals under a shared prefix are rejected here.
    /// </summary>
    private static bool TryParseKucoinArchiveKlineDateFromKey(string key, string archiveSymbol, string archiveInterval, out DateTime date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(key) || !key.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            return false;

        int fileNameStart = key.LastIndexOf('/') + 1;
        string fileName = fileNameStart > 0 && fileNameStart < key.Length ? key.Substring(fileNameStart) : key;
        string expectedPrefix = archiveSymbol + "-" + archiveInterval + "-";
        if (!fileName.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase) || fileName.Length < expectedPrefix.Length + 10)
            return false;

        // AssumeUniversal together with AdjustToUniversal gives a UTC-kind midnight, which keeps
        // the date comparable with EnumerateArchiveDates.
        if (!DateTime.TryParseExact(
            fileName.Substring(expectedPrefix.Length, 10),
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out DateTime parsed))
            return false;

        date = parsed.Date;
        return true;
    }

    /// <summary>
    /// Mirrors the archive layout under the user's Documents folder. The file name is the same one
    /// used in the archive key.
    /// </summary>
    private static string GetKucoinArchiveCachePath(KucoinMarketType marketType, string archiveSymbol, string archiveInterval, DateTime date)
    {
        string marketSegment = marketType == KucoinMarketType.Futures ? "futures" : "spot";
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "GalteVan",
            "DB",
            "HistoricalData",
            "KucoinArchive",
            marketSegment,
            "klines",
            archiveSymbol,
            archiveInterval,
            $"{archiveSymbol}-{archiveInterval}-{date:yyyy-MM-dd}.zip");
    }

    /// <summary>
    /// Drops nulls and candles outside the inclusive start/end window, keeps one candle per Time,
    /// and sorts the result ascending. Null input returns an empty list.
    /// </summary>
    private static List<IHistoricalCandle> NormalizeHistoricalCandles(IEnumerable<IHistoricalCandle>? candles, DateTime start, DateTime end)
    {
        return candles?
            .Where(x => x is not null && x.Time >= start && x.Time <= end)
            .GroupBy(x => x.Time)
            .Select(SelectPreferredHistoricalCandle)
            .OrderBy(x => x.Time)
            .ToList()
            ?? [];
    }

    /// <summary>
    /// Ranks candles in this order: an archive-sourced candle first, then one with positive volume,
    /// then a closed one, then the later CloseTime, then the larger volume. For example, an archive
    /// candle with zero volume beats a live candle with volume 5, because the archive key is
    /// compared first.
    /// </summary>
    private static IHistoricalCandle SelectPreferredHistoricalCandle(IEnumerable<IHistoricalCandle> group)
    {
        return group
            .OrderByDescending(c => string.Equals(c.Sequence, KucoinArchiveSequence, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(c => c.Volume.GetValueOrDefault() > 0)
            .ThenByDescending(c => c.IsClosed)
            .ThenByDescending(c => c.CloseTime)
            .ThenByDescending(c => c.Volume.GetValueOrDefault())
            .First();
    }

    /// <summary>
    /// Needs candles already sorted by Time. The tolerance is the larger of 100 ms and a tenth of
    /// the interval. With a 1-minute interval the tolerance is 6 s, so candles at 10:00 and 10:03
    /// give the gap 10:01 to one tick before 10:03, while a candle at 10:01:05 counts as on time.
    /// </summary>
    private static IEnumerable<(DateTime start, DateTime end)> FindMissingHistoricalRanges(List<IHistoricalCandle> orderedCandles, TimeSpan interval)
    {
        if (orderedCandles is null || orderedCandles.Count < 2 || interval <= TimeSpan.Zero)
            yield break;

        TimeSpan tolerance = TimeSpan.FromTicks(Math.Max(TimeSpan.FromMilliseconds(100).Ticks, interval.Ticks / 10));
        for (int i = 1; i < orderedCandles.Count; i++)
        {
            DateTime expected = orderedCandles[i - 1].Time.Add(interval);
            DateTime actual = orderedCandles[i].Time;
            if (actual <= expected + tolerance)
                continue;

            yield return (expected, actual.AddTicks(-1));
        }
    }

    /// <summary>
    /// Wraps the inner-gap search with a leading and a trailing gap. An empty range or a
    /// non-positive interval yields nothing, and no usable candles yields the whole requested
    /// range.
    /// </summary>
    private static IEnumerable<(DateTime start, DateTime end)> FindMissingHistoricalRanges(List<IHistoricalCandle>? orderedCandles, DateTime requestedStart, DateTime requestedEnd, TimeSpan interval)
    {
        if (requestedEnd <= requestedStart)
            yield break;

        if (interval <= TimeSpan.Zero)
            yield break;

        if (orderedCandles is null || orderedCandles.Count == 0)
        {
            yield return (requestedStart, requestedEnd);
            yield break;
        }

        // The candles are re-sorted here because the two-argument overload depends on ascending
        // order.
        List<IHistoricalCandle> ordered = orderedCandles
            .Where(candle => candle is not null)
            .OrderBy(candle => candle.Time)
            .ToList();

        if (ordered.Count == 0)
        {
            yield return (requestedStart, requestedEnd);
            yield break;
        }

        TimeSpan tolerance = TimeSpan.FromTicks(Math.Max(TimeSpan.FromMilliseconds(100).Ticks, interval.Ticks / 10));
        IHistoricalCandle firstCandle = ordered[0];
        // A leading gap is reported only when the first candle lies more than the tolerance after
        // requestedStart. The gap ends one tick before that candle.
        if (firstCandle.Time > requestedStart + tolerance)
            yield return (requestedStart, firstCandle.Time.AddTicks(-1));

        foreach ((DateTime gapStart, DateTime gapEnd) in FindMissingHistoricalRanges(ordered, interval))
            yield return (gapStart, gapEnd);

        // The last candle covers up to its Time plus the interval, so the trailing gap starts
        // there and runs to requestedEnd itself.
        DateTime lastCandleEnd = ordered[^1].Time.Add(interval);
        if (lastCandleEnd < requestedEnd - tolerance)
            yield return (lastCandleEnd, requestedEnd);
    }

    /// <summary>
    /// Ignores other request types and null callbacks, and does nothing once public kline
    /// subscriptions have been cancelled. A callback already in the list is not added again. The
    /// first request for a key creates the state and the aggregator, and later requests with the
    /// same key reuse them.
    /// </summary>
    public void SubscribeToLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
    {
        if (request is not KucoinLiveDataRequest liveRequest || callback is null)
            return;

        if (_publicKlineSubscriptionsCts.IsCancellationRequested)
            return;

        string key = GetLiveKey(liveRequest);
        List<Action<string, IEnumerable<ICandle>>> callbacks = _liveCallbacks.GetOrAdd(key, _ => new List<Action<string, IEnumerable<ICandle>>>());
        // The per-key callback list is a plain List, so it is locked while being checked and
        // changed.
        lock (callbacks)
            if (!callbacks.Contains(callback))
                callbacks.Add(callback);

        KucoinLiveSubscriptionState state = _liveSubscriptionStates.GetOrAdd(key, _ => new KucoinLiveSubscriptionState(key, liveRequest));
        if (RequiresLiveTimeframeAggregation(liveRequest))
        {
            TimeSpan targetInterval = TimeSpan.FromMinutes(Math.Max(1, liveRequest.TargetGranularityMinutes));
            _liveTimeframeAggregators.GetOrAdd(key,
                _ => new KucoinLiveTimeframeAggregator(targetInterval, liveRequest.TargetIsCalendarMonth));
            LogController.PrintDebug($"[KUCOIN] Building live chart timeframe locally: {liveRequest.Symbol} source={state.KlineType}, target={liveRequest.TargetGranularityMinutes}m");
        }

        // Futures subscriptions also start a reconciliation worker through the state, before the
        // socket is ensured.
        if (state.MarketType == KucoinMarketType.Futures)
            state.StartReconciliationWorker(() => RunFuturesCandleReconciliationWorker(state));

        EnsureLiveKlineSubscription(state);
    }

	/// <summary>
	/// Returns early when the registered socket is still alive. A dead one is removed and closed
	/// first. TryAdd on _liveSubscriptionWorkers lets only one MaintainLiveKlineSubscription run
	/// for each key, and that task is not awaited.
	/// </summary>
	private void EnsureLiveKlineSubscription(KucoinLiveSubscriptionState state)
	{
		if (state is null || !IsLiveSubscriptionActive(state) || _publicKlineSubscriptionsCts.IsCancellationRequested)
			return;

		if (_liveWebSockets.TryGetValue(state.Key, out Guid currentId))
		{
			if (_webSocketClient?.IsAlive(currentId) == true)
				return;

			_liveWebSockets.TryRemove(state.Key, out _);
			_webSocketClient?.CloseWebSocketInstance(currentId, false);
		}

		if (_liveSubscriptionWorkers.TryAdd(state.Key, 0))
			_ = MaintainLiveKlineSubscription(state);
	}

	/// <summary>
	/// Cancels when either the client-wide token or the state's own token fires. Each pass takes
	/// the per-key semaphore, checks again whether a socket is still needed, connects, and
	/// registers the socket. A return ends the worker both on success and when the subscription is
	/// no longer wanted.
	/// </summary>
	private async Task MaintainLiveKlineSubscription(KucoinLiveSubscriptionState state)
	{
		int failures = 0;
		using CancellationTokenSource linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
			_publicKlineSubscriptionsCts.Token,
			state.Cancellation.Token);
		CancellationToken cancellationToken = linkedCancellation.Token;

		try
		{
			while (IsLiveSubscriptionActive(state))
			{
				cancellationToken.ThrowIfCancellationRequested();

				SemaphoreSlim subscriptionLock = _liveSubscriptionLocks.GetOrAdd(state.Key, _ => new SemaphoreSlim(1, 1));
				Guid localWebSocketId = Guid.Empty;
				try
				{
					await subscriptionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
					try
					{
						if (!IsLiveSubscriptionActive(state))
							return;
						if (_liveWebSockets.TryGetValue(state.Key, out Guid activeId) && _webSocketClient?.IsAlive(activeId) == true)
							return;

						LogController.PrintDebug($"[KUCOIN] Subscribing to live kline data via WebSocket: {state.Symbol} {state.KlineType}");
						localWebSocketId = await _webSocketClient.ConnectToKlineWebSocket(
							state.MarketType,
							state.Symbol,
							state.KlineType,
							state.SourceInterval,
							(symbol, candles) => HandleLiveKlineCandles(state, symbol, candles, false)).ConfigureAwait(false);

						// The subscription may have been dropped or replaced while connecting, so
						// the new socket is closed instead of being registered.
						if (!IsLiveSubscriptionActive(state))
						{
							_webSocketClient.CloseWebSocketInstance(localWebSocketId, false);
							return;
						}
						// Another socket is already registered for this key, so that one is kept
						// and the new one is closed.
						if (!_liveWebSockets.TryAdd(state.Key, localWebSocketId))
						{
							_webSocketClient.CloseWebSocketInstance(localWebSocketId, false);
							return;
						}
						// A socket that died during activation is unregistered and closed. The
						// exception then sends it into the retry path below.
						if (!_webSocketClient.IsAlive(localWebSocketId))
						{
							_liveWebSockets.TryRemove(state.Key, out _);
							_webSocketClient.CloseWebSocketInstance(localWebSocketId, false);
							throw new IOException("KuCoin kline WebSocket closed during subscription activation.");
						}

						LogController.PrintDebug($"[KUCOIN] Live kline WebSocket active for {state.Symbol} {state.KlineType}.");
						return;
					}
					finally
					{
						subscriptionLock.Release();
					}
				}
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					return;
				}
				catch (Exception ex)
				{
					if (localWebSocketId != Guid.Empty)
					{
						_liveWebSockets.TryRemove(state.Key, out _);
						_webSocketClient?.CloseWebSocketInstance(localWebSocketId, false);
					}

					failures++;
					// The backoff grows with the consecutive failure count and includes random
					// jitter. Cancellation during the delay ends the worker through the outer
					// catch.
					TimeSpan delay = KucoinPublicKlineRetryPolicy.GetDelay(failures, Random.Shared.NextDouble());
					Message = $"KuCoin kline stream unavailable for {state.Symbol}; reconnecting automatically.";
					LogController.PrintDebug($"[KUCOIN] Kline subscription unavailable for {state.Symbol}; retrying in {delay.TotalSeconds:0.#}s: {ex.Message}");
					await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
		finally
		{
			// The worker marker is removed before the check, so EnsureLiveKlineSubscription can
			// claim the key again. A subscription that is still wanted but has no registered
			// socket gets a fresh worker.
			_liveSubscriptionWorkers.TryRemove(state.Key, out _);
			if (IsLiveSubscriptionActive(state) && !_liveWebSockets.ContainsKey(state.Key))
				EnsureLiveKlineSubscription(state);
		}
	}

	/// <summary>
	/// Besides the cancellation checks, the state must still be the instance registered for its
	/// key, so workers for a replaced state stop. The key must also still have a callback list.
	/// </summary>
	private bool IsLiveSubscriptionActive(KucoinLiveSubscriptionState state)
		=> state is not null
			&& !state.Cancellation.IsCancellationRequested
			&& !_publicKlineSubscriptionsCts.IsCancellationRequested
			&& _liveSubscriptionStates.TryGetValue(state.Key, out KucoinLiveSubscriptionState current)
			&& ReferenceEquals(current, state)
			&& _liveCallbacks.ContainsKey(state.Key);
}
