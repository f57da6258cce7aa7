/*
 * Turns KuCoin live kline updates into batches of candles that go out to registered callbacks, and
 * for Futures replaces each streamed bar with the exchange's REST candle once the bar ends.
 * Non-Futures candles pass straight through the per-key timeframe aggregator to the callbacks.
 * Futures batches are first held back while the bars just before the first live bar are fetched
 * over REST, and are then replayed. After that, each bar is recorded in the subscription state and
 * queued for reconciliation on rollover, on a closed update, or by a timer set one second after
 * its close. A background worker fetches the REST bar, marks its open time completed so later
 * stream updates for it are dropped, and broadcasts it. The rest of the file tears down live
 * subscriptions, builds ticker-based bars, and starts account polling and private WebSocket
 * topics.
 */
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.Kucoin.Websockets;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Kucoin
{
    public sealed partial class KucoinClient : IDataProviderClient,
        IStreamingMarketDepthProvider,
        IMarketDepthProvider,
        IOrderRoutingCapabilities,
        IClientOrderReconciliationProvider,
        IDisposable
    {
        /// <summary>
        /// Handles one batch of streamed kline candles for a subscription. bypassInitialJoinBuffer
        /// is set only by the initial-join replay, so replayed batches are processed instead of
        /// being buffered again.
        /// </summary>
        private void HandleLiveKlineCandles(
            KucoinLiveSubscriptionState state,
            string symbol,
            IEnumerable<ICandle> candles,
            bool bypassInitialJoinBuffer = false)
        {
            // Batches for a subscription that is no longer active are dropped before any state is
            // touched.
            if (!IsLiveSubscriptionActive(state))
            {
                return;
            }

            // Null candles and candles without an open time are discarded and the rest are sorted
            // by open time. This lets the rollover check below see bars in ascending order even
            // when a batch arrives out of order.
            ICandle[] materializedCandles = candles?
                .Where(candle => candle != null && candle.t != default)
                .OrderBy(candle => candle.t)
                .ToArray() ?? System.Array.Empty<ICandle>();
            if (materializedCandles.Length == 0)
            {
                return;
            }

            // Only Futures bars are reconciled against REST data; other markets are broadcast
            // exactly as streamed.
            if (state.MarketType != KucoinMarketType.Futures)
            {
                BroadcastLiveCandles(
                    state.Key,
                    symbol,
                    TransformLiveCandles(state.Key, materializedCandles));
                return;
            }

            // While the historical/live overlap is pending, the state can take the batch into its
            // join buffer and report the first live open time. A default firstLiveOpenUtc starts
            // no new overlap fetch for this batch.
            if (!bypassInitialJoinBuffer &&
                state.TryBufferInitialJoinCandles(materializedCandles, out DateTime firstLiveOpenUtc))
            {
                if (firstLiveOpenUtc != default)
                {
                    // Fire-and-forget: the task catches its own failures and replays the buffer in
                    // its finally block.
                    _ = ReconcileInitialFuturesLiveJoin(state, symbol, firstLiveOpenUtc);
                }

                return;
            }

            // Work is collected in these lists and carried out after the loop, so broadcasting,
            // queueing and timer starts do not run inside the per-candle critical sections.
            var broadcastCandles = new List<ICandle>();
            var reconciliationCandidates = new List<KucoinFuturesCandleReconciliationCandidate>();
            var scheduledCandles = new List<(DateTime OpenTimeUtc, DateTime CloseTimeUtc)>();

            foreach (ICandle candle in materializedCandles)
            {
                // Provider UTC times are the keys. A bar whose close is not after its open is
                // skipped, as is a bar with a default open, whose derived close would otherwise
                // look valid.
                DateTime observedOpenTimeUtc = ResolveProviderOpenTimeUtc(candle);
                DateTime observedCloseTimeUtc = ResolveProviderCloseTimeUtc(candle, state);
                if (observedOpenTimeUtc == default || observedCloseTimeUtc <= observedOpenTimeUtc)
                {
                    continue;
                }

                KucoinFuturesCandleReconciliationCandidate rolloverCandidate = null;
                bool scheduled = false;
                lock (state.SyncRoot)
                {
                    // A bar whose REST version was already handled is ignored, so a late stream
                    // update cannot replace it; continue also leaves the lock.
                    if (state.CompletedReconciliations.Contains(observedOpenTimeUtc))
                    {
                        continue;
                    }

                    // A bar newer than the last observed one means the previous bar rolled over,
                    // e.g. last observed 10:00 and new 10:01 queues the 10:00 bar. It is queued
                    // from its latest snapshot even if no closed update for it ever arrived.
                    if (state.LastObservedOpenUtc != default &&
                        observedOpenTimeUtc > state.LastObservedOpenUtc &&
                        state.StreamCandles.TryGetValue(state.LastObservedOpenUtc, out ICandle predecessor))
                    {
                        rolloverCandidate = new KucoinFuturesCandleReconciliationCandidate(
                            state.LastObservedOpenUtc,
                            ResolveProviderCloseTimeUtc(predecessor, state),
                            CloneLiveCandle(predecessor));
                    }

                    // Late, older bars do not move the marker back.
                    if (observedOpenTimeUtc >= state.LastObservedOpenUtc)
                    {
                        state.LastObservedOpenUtc = observedOpenTimeUtc;
                    }

                    // A clone is stored so the snapshot is independent of the instance handed to
                    // the aggregator and callbacks.
                    state.StreamCandles[observedOpenTimeUtc] = CloneLiveCandle(candle);
                    // scheduled is true when the open time is newly added to the scheduled set. It
                    // gates the close timer below, so repeated updates to one open bar do not each
                    // start a timer.
                    scheduled = state.ScheduledReconciliations.Add(observedOpenTimeUtc);
                }

                if (rolloverCandidate != null)
                {
                    reconciliationCandidates.Add(rolloverCandidate);
                }

                // A closed update is queued at once. An open one relies on the timer started when
                // the bar was first added.
                if (candle.IsClosed)
                {
                    reconciliationCandidates.Add(new KucoinFuturesCandleReconciliationCandidate(
                        observedOpenTimeUtc,
                        observedCloseTimeUtc,
                        CloneLiveCandle(candle)));
                }
                else if (scheduled)
                {
                    scheduledCandles.Add((observedOpenTimeUtc, observedCloseTimeUtc));
                }

                broadcastCandles.Add(candle);
            }

            if (broadcastCandles.Count > 0)
            {
                lock (state.SyncRoot)
                {
                    // Rechecked under the lock because a bar may have been completed since the
                    // loop released it, and the broadcast stays under the same lock as this check.
                    broadcastCandles.RemoveAll(candle =>
                        state.CompletedReconciliations.Contains(ResolveProviderOpenTimeUtc(candle)));
                    if (broadcastCandles.Count > 0)
                    {
                        BroadcastLiveCandles(
                            state.Key,
                            symbol,
                            TransformLiveCandles(state.Key, broadcastCandles));
                    }
                }
            }

            // Candidates are queued only after the stream broadcast, so a reconciled bar reaches
            // callbacks after the update it replaces.
            foreach (var candidate in reconciliationCandidates)
            {
                state.QueueReconciliation(candidate);
            }

            foreach (var scheduledCandle in scheduledCandles)
            {
                // Starts one fire-and-forget close timer per newly scheduled open bar.
                _ = ScheduleFuturesCandleReconciliation(
                    state,
                    scheduledCandle.OpenTimeUtc,
                    scheduledCandle.CloseTimeUtc);
            }
        }

        /// <summary>
        /// Fetches the bars just before the first live Futures bar and broadcasts them as completed
        /// provider bars. It then replays the stream batches that were buffered in the meantime.
        /// </summary>
        private async Task ReconcileInitialFuturesLiveJoin(
            KucoinLiveSubscriptionState state,
            string symbol,
            DateTime firstLiveOpenUtc)
        {
            try
            {
                IReadOnlyList<ICandle> authoritative = await FetchAuthoritativeFuturesLiveJoinCandles(
                    state,
                    firstLiveOpenUtc).ConfigureAwait(false);
                if (authoritative.Count > 0 && IsLiveSubscriptionActive(state))
                {
                    foreach (ICandle candle in authoritative)
                    {
                        // Marking these open times completed makes HandleLiveKlineCandles drop any
                        // later stream update for them.
                        state.MarkReconciliationCompleted(ResolveProviderOpenTimeUtc(candle));
                    }

                    BroadcastLiveCandles(
                        state.Key,
                        symbol,
                        TransformLiveCandles(state.Key, authoritative));
                    LogController.PrintDebug(
                        $"[KUCOIN] Refreshed historical/live overlap for {symbol}: " +
                        $"{ResolveProviderOpenTimeUtc(authoritative[0]):O}->" +
                        $"{ResolveProviderOpenTimeUtc(authoritative[authoritative.Count - 1]):O}, " +
                        $"candles={authoritative.Count}.");
                }
            }
            catch (OperationCanceledException) when (
                state.Cancellation.IsCancellationRequested ||
                _publicKlineSubscriptionsCts.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Other failures are only logged. The buffer is still replayed in finally, so live
                // data resumes without the overlap refresh.
                LogController.PrintDebug(
                    $"[KUCOIN] Historical/live boundary refresh failed for " +
                    $"{symbol} {firstLiveOpenUtc:O}: {exception.Message}");
            }
            finally
            {
                // The replay continues until the state reports an empty buffer; batches that
                // arrive during a replay come back from DrainInitialJoinOrComplete on the next
                // turn.
                IReadOnlyList<ICandle> bufferedCandles = state.BeginInitialJoinDrain();
                while (bufferedCandles.Count > 0 && IsLiveSubscriptionActive(state))
                {
                    HandleLiveKlineCandles(
                        state,
                        symbol,
                        bufferedCandles,
                        bypassInitialJoinBuffer: true);
                    bufferedCandles = state.DrainInitialJoinOrComplete();
                }

                // Runs even when the loop stopped early because the subscription went inactive.
                state.CompleteInitialJoinDrain();
            }
        }

        /// <summary>
        /// Requests the bars from a lookback window up to, but not including, the first live bar.
        /// It tries up to three times while the response holds no usable bar.
        /// </summary>
        private async Task<IReadOnlyList<ICandle>> FetchAuthoritativeFuturesLiveJoinCandles(
            KucoinLiveSubscriptionState state,
            DateTime firstLiveOpenUtc)
        {
            // Calendar-month sources step back whole months, capped at two. Other sources step
            // back lookback × interval; for example, a lookback of 5 on a 15-minute source starts
            // 75 minutes before the first live open.
            DateTime joinStartUtc = state.SourceIsCalendarMonth
                ? firstLiveOpenUtc.AddMonths(
                    -Math.Min(2, InitialLiveJoinLookbackCandles))
                : firstLiveOpenUtc.Subtract(TimeSpan.FromTicks(
                    state.SourceInterval.Ticks * InitialLiveJoinLookbackCandles));
            string url = BuildFuturesCandleUrl(
                state.Symbol,
                state.SourceGranularityMinutes,
                joinStartUtc,
                firstLiveOpenUtc);

            // Request and parse errors are not caught here; they propagate to
            // ReconcileInitialFuturesLiveJoin.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                JObject response = await GetJson(url, state.Cancellation.Token).ConfigureAwait(false);
                List<ICandle> candles = ParseCandles(
                    response,
                    state.Symbol,
                    KucoinMarketType.Futures,
                    state.SourceInterval,
                    state.SourceIsCalendarMonth)
                    .Where(candle =>
                    {
                        // Rows outside the window are dropped, so the first live bar itself is
                        // left to the stream and to reconciliation.
                        DateTime openUtc = EnsureUtc(candle.Time);
                        return openUtc >= joinStartUtc && openUtc < firstLiveOpenUtc;
                    })
                    .Select(CreateAuthoritativeFuturesLiveCandle)
                    .Where(candle => candle != null)
                    .OrderBy(ResolveProviderOpenTimeUtc)
                    .ToList();
                if (candles.Count > 0)
                {
                    return candles;
                }

                // The pause grows with the attempt number (1×, then 2× MaxFuturesCandlesPerRequest
                // milliseconds), with no pause after the third attempt. Cancelling the
                // subscription ends it with OperationCanceledException.
                if (attempt < 3)
                {
                    await Task.Delay(
                        TimeSpan.FromMilliseconds(MaxFuturesCandlesPerRequest * attempt),
                        state.Cancellation.Token).ConfigureAwait(false);
                }
            }

            // An empty result means nothing is marked or broadcast, though the caller still
            // replays the buffer.
            return Array.Empty<ICandle>();
        }

        /// <summary>
        /// Close timer for a bar that has not yet arrived closed. It waits until one second after
        /// the bar's close, then queues the latest stream snapshot unless the bar was already
        /// reconciled.
        /// </summary>
        private async Task ScheduleFuturesCandleReconciliation(
            KucoinLiveSubscriptionState state,
            DateTime openTimeUtc,
            DateTime closeTimeUtc)
        {
            try
            {
                // If the close has already passed, delay is not positive and the check runs at
                // once.
                TimeSpan delay = closeTimeUtc.AddSeconds(1d) - DateTime.UtcNow;
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, state.Cancellation.Token).ConfigureAwait(false);
                }

                KucoinFuturesCandleReconciliationCandidate candidate = null;
                lock (state.SyncRoot)
                {
                    // By now a closed update or a rollover may already have completed the bar. The
                    // snapshot taken is the newest stream version, not the one present when the
                    // timer started.
                    if (!state.CompletedReconciliations.Contains(openTimeUtc) &&
                        state.StreamCandles.TryGetValue(openTimeUtc, out ICandle candle))
                    {
                        candidate = new KucoinFuturesCandleReconciliationCandidate(
                            openTimeUtc,
                            closeTimeUtc,
                            CloneLiveCandle(candle));
                    }
                }

                if (candidate != null)
                {
                    state.QueueReconciliation(candidate);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Long-running consumer for one subscription. Each wake-up drains the queue, fetching the
        /// REST bar for every candidate and broadcasting either that bar or a flagged fallback
        /// built from the stream snapshot.
        /// </summary>
        private async Task RunFuturesCandleReconciliationWorker(KucoinLiveSubscriptionState state)
        {
            try
            {
                while (!state.Cancellation.IsCancellationRequested &&
                       !_publicKlineSubscriptionsCts.IsCancellationRequested)
                {
                    // Waits for QueueReconciliation to signal. Cancelling the state token ends the
                    // wait and, through the outer catch, the worker.
                    await state.ReconciliationSignal.WaitAsync(state.Cancellation.Token).ConfigureAwait(false);
                    while (state.ReconciliationQueue.TryDequeue(out KucoinFuturesCandleReconciliationCandidate candidate))
                    {
                        ICandle reconciled = null;
                        try
                        {
                            reconciled = await FetchAuthoritativeFuturesLiveCandle(
                                state,
                                candidate).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (
                            state.Cancellation.IsCancellationRequested ||
                            _publicKlineSubscriptionsCts.IsCancellationRequested)
                        {
                            // Cancellation leaves the drain loop; the outer condition then sees
                            // the cancelled token and the worker exits without broadcasting this
                            // candidate.
                            break;
                        }
                        catch (Exception exception)
                        {
                            // Other failures fall through to the fallback below, so the
                            // candidate's open time is still marked completed.
                            LogController.PrintDebug(
                                $"[KUCOIN] Closed Futures candle reconciliation failed for " +
                                $"{state.Symbol} {candidate.OpenTimeUtc:O}: {exception.Message}");
                        }

                        // A null result, from three attempts without a matching REST bar or from
                        // an exception, becomes the stream snapshot flagged as incomplete.
                        reconciled ??= CreateFailedFuturesReconciliationCandle(candidate.StreamCandle);
                        // Marked before the broadcast so HandleLiveKlineCandles stops passing on
                        // stream updates for this open time.
                        state.MarkReconciliationCompleted(candidate.OpenTimeUtc);
                        if (IsLiveSubscriptionActive(state))
                        {
                            BroadcastLiveCandles( 
                                state.Key,
                                state.Symbol,
                                TransformLiveCandles(state.Key, new[] { reconciled }));
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Fetches one bar by querying its open-to-close range and picking the row whose open time
        /// equals the candidate's, with the same three-attempt pacing as the join fetch.
        /// </summary>
        private async Task<ICandle> FetchAuthoritativeFuturesLiveCandle(
            KucoinLiveSubscriptionState state,
            KucoinFuturesCandleReconciliationCandidate candidate)
        {
            string url = BuildFuturesCandleUrl(
                state.Symbol,
                state.SourceGranularityMinutes,
                candidate.OpenTimeUtc,
                candidate.CloseTimeUtc);
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                JObject response = await GetJson(url, state.Cancellation.Token).ConfigureAwait(false);
                // If no row matches, payload is null; CreateAuthoritativeFuturesLiveCandle then
                // returns null and the attempt counts as empty.
                IHistoricalCandle payload = ParseCandles(
                        response,
                        state.Symbol,
                        KucoinMarketType.Futures,
                        state.SourceInterval,
                        state.SourceIsCalendarMonth).FirstOrDefault(candle =>
                    EnsureUtc(candle.Time) == candidate.OpenTimeUtc);
                ICandle authoritative = CreateAuthoritativeFuturesLiveCandle(payload);
                if (authoritative != null)
                {
                    return authoritative;
                }

                if (attempt < 3)
                {
                    await Task.Delay(
                        TimeSpan.FromMilliseconds(MaxFuturesCandlesPerRequest * attempt),
                        state.Cancellation.Token).ConfigureAwait(false);
                }
            }

            // Null lets the worker fall back to the flagged stream candle.
            return null;
        }

        /// <summary>
        /// Converts a parsed REST row into a closed live candle. It returns null when open, high,
        /// low, close or volume is missing, when IsValidOhlc rejects the prices, or when volume is
        /// NaN, infinite or negative.
        /// </summary>
        internal static ICandle CreateAuthoritativeFuturesLiveCandle(IHistoricalCandle historical)
        {
            if (historical?.Open is not { } open ||
                historical.High is not { } high ||
                historical.Low is not { } low ||
                historical.Close is not { } close ||
                historical.Volume is not { } volume ||
                !IsValidOhlc(open, high, low, close) ||
                double.IsNaN(volume) ||
                double.IsInfinity(volume) ||
                volume < 0d)
            {
                return null;
            }

            // Both provider UTC times are kept on the candle, so the Resolve helpers use them
            // rather than converting chart times back.
            DateTime openUtc = EnsureUtc(historical.Time);
            DateTime closeUtc = EnsureUtc(historical.CloseTime);
            // Built as closed, with provider origin and no quality flags; missing bid and ask
            // volumes become 0.
            return new KucoinLiveCandle
            {
                t = ToChartTime(openUtc),
                ct = ToChartTime(closeUtc),
                O = open,
                H = high,
                L = low,
                C = close,
                V = volume,
                BidVolume = historical.BidVolume.GetValueOrDefault(),
                AskVolume = historical.AskVolume.GetValueOrDefault(),
                TradeCount = historical.Count,
                IsClosed = true,
                IsAggVolume = true,
                Origin = CandleOrigin.Provider,
                QualityFlags = CandleQualityFlags.None,
                ProviderOpenTimeUtc = openUtc,
                ProviderCloseTimeUtc = closeUtc
            };
        }

        /// <summary>
        /// Fallback used when reconciliation produced no REST bar: the last stream snapshot is
        /// closed and, when the clone carries provenance, tagged as a gap sentinel with Incomplete
        /// set and Repaired cleared.
        /// </summary>
        private static ICandle CreateFailedFuturesReconciliationCandle(ICandle streamCandle)
        {
            ICandle failed = CloneLiveCandle(streamCandle);
            failed.IsClosed = true;
            if (failed is IProvenancedCandle provenance)
            {
                provenance.Origin = CandleOrigin.GapSentinel;
                provenance.QualityFlags &= ~CandleQualityFlags.Repaired;
                provenance.QualityFlags |= CandleQualityFlags.Incomplete;
                // VolumeUnavailable is added only when the streamed volume is not a finite,
                // non-negative number.
                if (double.IsNaN(failed.V) || double.IsInfinity(failed.V) || failed.V < 0d)
                {
                    provenance.QualityFlags |= CandleQualityFlags.VolumeUnavailable;
                }
            }

            return failed;
        }

        /// <summary>
        /// Copies a candle into a new KucoinLiveCandle, so stored snapshots and queued candidates
        /// never share an instance with what callbacks receive.
        /// </summary>
        private static ICandle CloneLiveCandle(ICandle candle)
        {
            if (candle == null)
            {
                return null;
            }

            // The provider open time is resolved, so a plain candle gets one derived from its
            // chart time. The close time is copied only from a KucoinLiveCandle; otherwise it
            // stays default, and ResolveProviderCloseTimeUtc falls back to open plus interval.
            var clone = new KucoinLiveCandle
            {
                t = candle.t,
                ct = candle.ct,
                O = candle.O,
                H = candle.H,
                L = candle.L,
                C = candle.C,
                V = candle.V,
                BidVolume = candle.BidVolume,
                AskVolume = candle.AskVolume,
                TradeCount = candle.TradeCount,
                IsClosed = candle.IsClosed,
                IsFirstTickOfBar = candle.IsFirstTickOfBar,
                IsAggVolume = candle.IsAggVolume,
                ProviderOpenTimeUtc = ResolveProviderOpenTimeUtc(candle),
                ProviderCloseTimeUtc = candle is KucoinLiveCandle live
                    ? live.ProviderCloseTimeUtc
                    : default
            };
            // Origin and flags are copied only from provenanced candles; otherwise the clone keeps
            // KucoinLiveCandle's defaults.
            if (candle is IProvenancedCandle provenance)
            {
                clone.Origin = provenance.Origin;
                clone.QualityFlags = provenance.QualityFlags;
            }

            return clone;
        }

        private static DateTime ResolveProviderOpenTimeUtc(ICandle candle)
        {
            // The stored provider UTC time wins over the chart time.
            if (candle is KucoinLiveCandle live && live.ProviderOpenTimeUtc != default)
            {
                return EnsureUtc(live.ProviderOpenTimeUtc);
            }

            // Otherwise the chart time is converted. A null candle yields default, which callers
            // treat as invalid.
            return ChartTimeToUtc(candle?.t ?? default);
        }

        private static DateTime ResolveProviderCloseTimeUtc(
            ICandle candle,
            KucoinLiveSubscriptionState state)
        {
            if (candle is KucoinLiveCandle live && live.ProviderCloseTimeUtc != default)
            {
                return EnsureUtc(live.ProviderCloseTimeUtc);
            }

            // Without a stored close, the close is derived: an open of 10:15 on a 15-minute source
            // gives 10:30, and a calendar-month source moves one month forward.
            DateTime open = ResolveProviderOpenTimeUtc(candle);
            return state.SourceIsCalendarMonth
                ? open.AddMonths(1)
                : open.Add(state.SourceInterval);
        }

        private static DateTime ChartTimeToUtc(DateTime chartTime)
        {
            // Default stays default instead of being shifted by a time-zone offset.
            if (chartTime == default)
            {
                return default;
            }

            // A UTC-kind chart time is already in provider time.
            if (chartTime.Kind == DateTimeKind.Utc)
            {
                return chartTime;
            }

            // Other kinds are read as wall-clock time in the configured zone, or in the machine's
            // local zone when none is set. Kind is forced to Unspecified because ConvertTimeToUtc
            // rejects a Local-kind value paired with a non-local zone.
            TimeZoneInfo timeZone = SystemOptions.Instance.TimeZone ?? TimeZoneInfo.Local;
            return TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(chartTime, DateTimeKind.Unspecified),
                timeZone);
        }

        private void BroadcastLiveCandles(string key, string symbol, IEnumerable<ICandle> candles)
        {
            // Keys without callbacks return before the candles are even materialized.
            if (!_liveCallbacks.TryGetValue(key, out List<Action<string, IEnumerable<ICandle>>> callbacks))
            {
                return;
            }

            // Materialized once, so a lazy sequence is enumerated a single time and every callback
            // gets the same array.
            ICandle[] candleCopy = candles as ICandle[] ?? candles?.ToArray() ?? Array.Empty<ICandle>();
            if (candleCopy.Length == 0)
            {
                return;
            }

            Action<string, IEnumerable<ICandle>>[] callbackSnapshot;
            // The snapshot is taken under the same list lock that UnSubscribeFromLive uses.
            // Callbacks run outside it, so a callback can unsubscribe without changing the array
            // being iterated.
            lock (callbacks)
            {
                callbackSnapshot = callbacks.ToArray();
            }

            foreach (Action<string, IEnumerable<ICandle>> callback in callbackSnapshot)
            {
                // A throwing callback is logged and the remaining callbacks still run.
                try
                {
                    callback(symbol, candleCopy);
                }
                catch (Exception ex)
                {
                    LogController.PrintDebug("[KUCOIN] Error in callback: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Applies the key's timeframe aggregator, if one is registered, to the materialized batch.
        /// With no aggregator or an empty batch, the batch is returned unchanged.
        /// </summary>
        private IEnumerable<ICandle> TransformLiveCandles(string key, IEnumerable<ICandle> candles)
        {
            ICandle[] materializedCandles = candles as ICandle[] ?? candles?.ToArray() ?? Array.Empty<ICandle>();
            if (materializedCandles.Length == 0)
            {
                return materializedCandles;
            }

            if (!_liveTimeframeAggregators.TryGetValue(key, out KucoinLiveTimeframeAggregator aggregator))
            {
                return materializedCandles;
            }

            return aggregator.Process(materializedCandles);
        }

        /// <summary>
        /// Builds a flat, open bar from a ticker quote for the bar containing its timestamp;
        /// returns null when no positive price can be found.
        /// </summary>
        private static ICandle BuildTickerCandle(KucoinTickerQuote quote, TimeSpan interval)
        {
            if (quote == null)
            {
                return null;
            }

            // Price preference is last trade, then the bid/ask midpoint when both sides are
            // positive (last 0, bid 99, ask 101 gives 100), then whichever single side is
            // positive.
            double referencePrice = quote.LastPrice;
            if (referencePrice <= 0d && quote.BestBidPrice > 0d && quote.BestAskPrice > 0d)
            {
                referencePrice = (quote.BestBidPrice + quote.BestAskPrice) / 2d;
            }

            if (referencePrice <= 0d)
            {
                referencePrice = quote.BestBidPrice > 0d ? quote.BestBidPrice : quote.BestAskPrice;
            }

            if (referencePrice <= 0d)
            {
                return null;
            }

            // A quote without a timestamp is placed at the current local time; otherwise its
            // timestamp is converted to chart time before alignment.
            DateTime timestampLocal = quote.Timestamp == default ? DateTime.Now : ToChartTime(quote.Timestamp);
            // A non-positive interval falls back to one minute, so the bar always has a length.
            TimeSpan effectiveInterval = interval > TimeSpan.Zero ? interval : TimeSpan.FromMinutes(1);
            DateTime barStart = AlignToInterval(timestampLocal, effectiveInterval);

            // Zero volume and IsClosed false: the bar carries only a price.
            return new Candle
            {
                t = barStart,
                ct = barStart.Add(effectiveInterval),
                O = referencePrice,
                H = referencePrice,
                L = referencePrice,
                C = referencePrice,
                V = 0d,
                IsClosed = false,
                IsAggVolume = false
            };
        }

        private static DateTime AlignToInterval(DateTime timestamp, TimeSpan interval)
        {
            if (interval <= TimeSpan.Zero)
            {
                return timestamp;
            }

            // Floors to a multiple of the interval counted in ticks from DateTime.MinValue and
            // keeps Kind; for example, 10:07:30 with a 5-minute interval gives 10:05:00.
            return new DateTime(timestamp.Ticks - (timestamp.Ticks % interval.Ticks), timestamp.Kind);
        }

        /// <summary>
        /// Removes one callback; the subscription is torn down only when that was the last callback
        /// for the key.
        /// </summary>
        public void UnSubscribeFromLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
        {
            // Non-KuCoin requests and null callbacks are ignored.
            if (request is not KucoinLiveDataRequest kucoinRequest || callback == null)
            {
                return;
            }

            string key = GetLiveKey(kucoinRequest);

            if (!_liveCallbacks.TryGetValue(key, out List<Action<string, IEnumerable<ICandle>>> callbacks))
            {
                return;
            }

            lock (callbacks)
            {
                callbacks.Remove(callback);

                if (callbacks.Count != 0)
                {
                    return;
                }
            }

            // Once the last callback is gone, the key's callback list, subscription state, lock
            // and aggregator are removed, and the state's Cancel is called; the reconciliation
            // worker and close timers wait on state.Cancellation.
            _liveCallbacks.TryRemove(key, out _);
            if (_liveSubscriptionStates.TryRemove(key, out KucoinLiveSubscriptionState state))
            {
                state.Cancel();
            }

            _liveSubscriptionLocks.TryRemove(key, out _);
            _liveTimeframeAggregators.TryRemove(key, out _);

            if (_liveWebSockets.TryRemove(key, out Guid webSocketId))
            {
                // Close errors are logged, not thrown, so the trade socket is still closed when
                // closing the kline socket fails.
                try
                {
                    _webSocketClient?.CloseWebSocketInstance(webSocketId, false);
                    LogController.PrintDebug("[KUCOIN] Unsubscribed from kline WebSocket for " + kucoinRequest.Symbol);
                }
                catch (Exception ex)
                {
                    LogController.PrintDebug("[KUCOIN] Error closing kline WebSocket: " + ex.Message);
                }
            }

            if (_liveTradeWebSockets.TryRemove(key, out Guid tradeWebSocketId))
            {
                try
                {
                    _webSocketClient?.CloseWebSocketInstance(tradeWebSocketId, false);
                    LogController.PrintDebug("[KUCOIN] Unsubscribed from trade WebSocket for " + kucoinRequest.Symbol);
                }
                catch (Exception ex)
                {
                    LogController.PrintDebug("[KUCOIN] Error closing trade WebSocket: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Does nothing without private access configuration. A running, uncancelled poll is reused
        /// and only the state refresh runs again, while StartPrivateWebSockets ignores repeat
        /// calls.
        /// </summary>
        public Task InitAccount()
        {
            if (!HasPrivateAccessConfiguration())
            {
                return Task.CompletedTask;
            }

            if (_accountPollingCts is { IsCancellationRequested: false })
            {
                if (!IsGatewayAuthMode)
                {
                    StartPrivateWebSockets();
                }
                return RefreshAndReconcilePrivateState();
            }

            // A missing or cancelled poll is replaced with a new token source; the old one is
            // disposed first.
            _accountPollingCts?.Dispose();
            _accountPollingCts = new System.Threading.CancellationTokenSource();
            if (!IsGatewayAuthMode)
            {
                StartPrivateWebSockets();
            }
            // Polling starts before the first refresh, whose task is the one returned to the
            // caller.
            PollAccountState(_accountPollingCts.Token);
            return RefreshAndReconcilePrivateState();
        }

        private void StartPrivateWebSockets()
        {
            // Gateway-auth mode has no desktop private sockets, which is why InitAccount checks
            // IsGatewayAuthMode before calling.
            if (IsGatewayAuthMode)
            {
                throw new InvalidOperationException(
                    "BrokerOAuth does not use desktop KuCoin private WebSockets.");
            }

            // The flag makes the subscriptions run once. Without a WebSocket client the method
            // returns before setting the flag, so a later call can still start them.
            if (_privateWebSocketsStarted || _webSocketClient == null)
            {
                return;
            }

            _privateWebSocketsStarted = true;

            // Missing options give empty credentials rather than a null reference.
            string apiKey = _options?.APIKey ?? string.Empty;
            string secretKey = _options?.APISecret ?? string.Empty;
            string passphrase = _options?.APIPassphrase ?? string.Empty;

            // Three Spot topics and six Futures topics, each group started only when that market
            // is loaded.
            if (_loadSpot)
            {
                EnsurePrivateWebSocket(KucoinMarketType.Spot, "/account/balance", apiKey, secretKey, passphrase);
                EnsurePrivateWebSocket(KucoinMarketType.Spot, "/spotMarket/tradeOrdersV2", apiKey, secretKey, passphrase);
                EnsurePrivateWebSocket(KucoinMarketType.Spot, "/spotMarket/advancedOrders", apiKey, secretKey, passphrase);
            }

            if (_loadFutures)
            {
                EnsurePrivateWebSocket(KucoinMarketType.Futures, "/contractMarket/tradeOrders", apiKey, secretKey, passphrase);
                EnsurePrivateWebSocket(KucoinMarketType.Futures, "/contractMarket/advancedOrders", apiKey, secretKey, passphrase);
                EnsurePrivateWebSocket(KucoinMarketType.Futures, "/contractAccount/wallet", apiKey, secretKey, passphrase);
                EnsurePrivateWebSocket(KucoinMarketType.Futures, "/contract/positionAll", apiKey, secretKey, passphrase);
                EnsurePrivateWebSocket(KucoinMarketType.Futures, "/contract/marginMode", apiKey, secretKey, passphrase);
                EnsurePrivateWebSocket(KucoinMarketType.Futures, "/contract/crossLeverage", apiKey, secretKey, passphrase);
            }
        }

        private void EnsurePrivateWebSocket(
            KucoinMarketType marketType,
            string topic,
            string apiKey,
            string secretKey,
            string passphrase)
        {
            // One worker per market and topic: an existing socket or an already registered worker
            // ends the call, and TryAdd lets only one of two concurrent callers through.
            string key = GetPrivateSubscriptionKey(marketType, topic);
            if (_privateWebSockets.ContainsKey(key) ||
                !_privateSubscriptionWorkers.TryAdd(key, 0))
            {
                return;
            }

            MaintainPrivateWebSocket(key, marketType, topic, apiKey, secretKey, passphrase);
        }
    }
}
