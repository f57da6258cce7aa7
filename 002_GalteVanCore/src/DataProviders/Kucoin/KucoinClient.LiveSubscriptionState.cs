/*
 * Keeps the per-subscription state of a live candle stream and rolls its source candles up into a
 * larger timeframe. The subscription state buffers candles that arrive while a stream first joins,
 * hands them out in drains, and records progress in a join-state counter guarded by SyncRoot. It
 * also drops duplicate reconciliation candidates by open time, queues the rest and signals a
 * semaphore for a worker that starts once. The aggregator groups source candles into buckets by
 * their open time and rebuilds the OHLCV candle of each bucket it touches. When a newer bucket
 * begins, it emits the earlier bucket again so that bucket can be marked closed.
 */
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Core.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace GalteVan.Core.DataProviders.Kucoin
{
	public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IMarketDepthProvider, IOrderRoutingCapabilities, IClientOrderReconciliationProvider, IDisposable
	{
		private sealed partial class KucoinLiveSubscriptionState
		{
			/// <summary>
			/// Used as a concurrent set of queued open times; the byte value is ignored. It is
			/// checked without SyncRoot, so QueueReconciliation never takes the lock.
			/// </summary>
			private readonly ConcurrentDictionary<DateTime, byte> _queuedReconciliations = new();
			/// <summary>
			/// Sorted by open time, so drains return candles oldest first and Keys.First() is the
			/// earliest buffered open.
			/// </summary>
			private readonly SortedDictionary<DateTime, ICandle> _initialJoinCandles = new();

			public KucoinLiveSubscriptionState(string key, KucoinLiveDataRequest request)
			{
				Key = key;
				Symbol = request.Symbol;
				MarketType = request.MarketType;
				// A granularity of zero or below becomes 1 minute, so SourceInterval is never
				// zero.
				SourceGranularityMinutes = Math.Max(1, request.GranularityMinutes);
				SourceInterval = TimeSpan.FromMinutes(SourceGranularityMinutes);
				KlineType = ResolveKlineType(request);
				SourceIsCalendarMonth = KlineType.Contains("month", StringComparison.OrdinalIgnoreCase);
			}

			public string Key { get; }
			public string Symbol { get; }
			public KucoinMarketType MarketType { get; }
			public int SourceGranularityMinutes { get; }
			public TimeSpan SourceInterval { get; }
			public string KlineType { get; }
			public bool SourceIsCalendarMonth { get; }
			/// <summary>
			/// Guards the join buffer, the join state, StreamCandles and both reconciliation sets.
			/// </summary>
			public object SyncRoot { get; } = new();
			public CancellationTokenSource Cancellation { get; } = new();
			public ConcurrentQueue<KucoinFuturesCandleReconciliationCandidate> ReconciliationQueue { get; } = new();
			public SemaphoreSlim ReconciliationSignal { get; } = new(0);
			public Dictionary<DateTime, ICandle> StreamCandles { get; } = [];
			public HashSet<DateTime> ScheduledReconciliations { get; } = [];
			public HashSet<DateTime> CompletedReconciliations { get; } = [];
			public DateTime LastObservedOpenUtc { get; set; }

			/// <summary>
			/// Returns false only once the join is complete (state 3); the caller then handles
			/// candles live instead of buffering them. On the first non-empty buffer it moves the
			/// state from 0 to 1 and reports the earliest buffered open time.
			/// </summary>
			public bool TryBufferInitialJoinCandles(IEnumerable<ICandle> candles, out DateTime firstLiveOpenUtc)
			{
				firstLiveOpenUtc = default;

				lock (SyncRoot)
				{
					if (_initialJoinState == 3)
					{
						return false;
					}

					foreach (ICandle candle in candles ?? [])
					{
						// Candles with no open time are skipped, and a later candle with the same
						// open time replaces the earlier one.
						DateTime openUtc = ResolveProviderOpenTimeUtc(candle);
						if (openUtc != default)
						{
							_initialJoinCandles[openUtc] = CloneLiveCandle(candle);
						}
					}

					// True with a default firstLiveOpenUtc means buffering is still active but
					// nothing has been held yet.
					if (_initialJoinCandles.Count == 0)
					{
						return true;
					}

					// In states 1 and 2 the call still returns true, but firstLiveOpenUtc stays
					// default, so only one caller sees the join start.
					if (_initialJoinState == 0)
					{
						_initialJoinState = 1;
						firstLiveOpenUtc = _initialJoinCandles.Keys.First();
					}

					return true;
				}
			}

			/// <summary>
			/// State 2 marks a drain in progress; candles buffered after this call stay held for
			/// DrainInitialJoinOrComplete.
			/// </summary>
			public IReadOnlyList<ICandle> BeginInitialJoinDrain()
			{
				lock (SyncRoot)
				{
					_initialJoinState = 2;
					List<ICandle> candles = _initialJoinCandles.Values.Select(CloneLiveCandle).ToList();
					_initialJoinCandles.Clear();
					return candles;
				}
			}

			public IReadOnlyList<ICandle> DrainInitialJoinOrComplete()
			{
				lock (SyncRoot)
				{
					// The join completes only when a drain finds the buffer empty under the lock.
					// A candle buffered concurrently is therefore returned by a later drain and is
					// not lost.
					if (_initialJoinCandles.Count == 0)
					{
						_initialJoinState = 3;
						return Array.Empty<ICandle>();
					}

					List<ICandle> candles = _initialJoinCandles.Values.Select(CloneLiveCandle).ToList();
					_initialJoinCandles.Clear();
					return candles;
				}
			}

			/// <summary>
			/// Ends the join at once and discards anything still buffered.
			/// </summary>
			public void CompleteInitialJoinDrain()
			{
				lock (SyncRoot)
				{
					_initialJoinCandles.Clear();
					_initialJoinState = 3;
				}
			}

			public void QueueReconciliation(KucoinFuturesCandleReconciliationCandidate candidate)
			{
				// Candidates without a stream candle are dropped, as are all candidates once the
				// subscription is cancelled.
				if (candidate?.StreamCandle == null || Cancellation.IsCancellationRequested)
				{
					return;
				}

				// A second candidate for an open time already queued is ignored until
				// MarkReconciliationCompleted frees that key.
				if (!_queuedReconciliations.TryAdd(candidate.OpenTimeUtc, 0))
				{
					return;
				}

				ReconciliationQueue.Enqueue(candidate);
				// One semaphore count per queued candidate, so a worker waiting on the signal
				// wakes once per item.
				ReconciliationSignal.Release();
			}

			public void StartReconciliationWorker(Func<Task> worker)
			{
				if (worker == null)
				{
					return;
				}

				// Interlocked.Exchange lets only the first caller start the worker; later calls do
				// nothing.
				if (Interlocked.Exchange(ref _reconciliationWorkerStarted, 1) == 0)
				{
					worker();
				}
			}

			/// <summary>
			/// Frees the dedupe key so the same open time can be queued again, and drops its stream
			/// candle and scheduled marker.
			/// </summary>
			public void MarkReconciliationCompleted(DateTime openTimeUtc)
			{
				_queuedReconciliations.TryRemove(openTimeUtc, out _);
				lock (SyncRoot)
				{
					CompletedReconciliations.Add(openTimeUtc);
					ScheduledReconciliations.Remove(openTimeUtc);
					StreamCandles.Remove(openTimeUtc);
					// Bounding the completed markers keeps them from growing forever on a long-lived subscription.
					while (CompletedReconciliations.Count > 256)
					{
						// Removes the oldest open time first; with 257 markers, one pass leaves
						// the newest 256.
						CompletedReconciliations.Remove(CompletedReconciliations.Min());
					}
				}
			}

			public void Cancel()
			{
				if (!Cancellation.IsCancellationRequested)
				{
					Cancellation.Cancel();
				}
			}
		}

		/// <summary>
		/// Thread-safe through _syncRoot. Only the 64 most recent bucket starts are kept, so
		/// candles older than those start a new partial bucket.
		/// </summary>
		internal sealed class KucoinLiveTimeframeAggregator
		{
			private const int RetainedBucketCount = 64;
			private readonly object _syncRoot = new();
			private readonly TimeSpan _targetInterval;
			private readonly bool _calendarMonth;
			private readonly SortedDictionary<DateTime, SortedDictionary<DateTime, ICandle>> _buckets = [];
			private DateTime _latestSourceOpenUtc;

			public KucoinLiveTimeframeAggregator(TimeSpan targetInterval, bool calendarMonth)
			{
				_targetInterval = targetInterval;
				_calendarMonth = calendarMonth;
			}

			public IReadOnlyList<ICandle> Process(IEnumerable<ICandle> sourceCandles)
			{
				// Inputs are sorted by open time, so within one call buckets advance in order.
				List<ICandle> inputs = (sourceCandles ?? [])
					.Where(candle => candle != null && candle.t != default)
					.OrderBy(candle => candle.t)
					.ToList();
				if (inputs.Count == 0 || _targetInterval <= TimeSpan.Zero)
				{
					return [];
				}

				lock (_syncRoot)
				{
					List<ICandle> changed = [];
					foreach (ICandle source in inputs)
					{
						DateTime sourceOpenUtc = ResolveProviderOpenTimeUtc(source);
						if (sourceOpenUtc == default)
						{
							continue;
						}

						// The latest open is read before it is updated, so the code can tell when
						// this candle moves into a later bucket.
						DateTime previousLatest = _latestSourceOpenUtc;
						if (sourceOpenUtc > _latestSourceOpenUtc)
						{
							_latestSourceOpenUtc = sourceOpenUtc;
						}

						DateTime bucketStart = GetBucketStartUtc(sourceOpenUtc);
						if (!_buckets.TryGetValue(bucketStart, out SortedDictionary<DateTime, ICandle> sourcesInBucket))
						{
							sourcesInBucket = [];
							_buckets[bucketStart] = sourcesInBucket;
						}

						sourcesInBucket[sourceOpenUtc] = CloneSourceCandle(source);
						// Example with 15-minute buckets and 5-minute sources: after 10:10, a
						// 10:15 candle opens bucket 10:15, so bucket 10:00 is rebuilt and emitted
						// closed because the latest open, 10:15, reaches its close time.
						if (previousLatest != default && sourceOpenUtc > previousLatest)
						{
							DateTime previousBucketStart = GetBucketStartUtc(previousLatest);
							if (previousBucketStart != bucketStart)
							{
								ICandle previousClosedBucket = BuildAggregatedCandle(previousBucketStart);
								if (previousClosedBucket != null)
								{
									changed.Add(previousClosedBucket);
								}
							}
						}

						// The touched bucket is emitted again for every input, so one call can
						// return several versions of the same bucket, oldest first.
						ICandle current = BuildAggregatedCandle(bucketStart);
						if (current != null)
						{
							changed.Add(current);
						}

						TrimRetainedBuckets();
					}

					return changed;
				}
			}

			private ICandle BuildAggregatedCandle(DateTime bucketStartUtc)
			{
				if (!_buckets.TryGetValue(bucketStartUtc, out SortedDictionary<DateTime, ICandle> sources) ||
				    sources.Count == 0)
				{
					return null;
				}

				List<ICandle> ordered = sources.Values.ToList();
				ICandle first = ordered[0];
				ICandle last = ordered[^1];
				DateTime closeTimeUtc = _calendarMonth
					? bucketStartUtc.AddMonths(1)
					: bucketStartUtc.Add(_targetInterval);
				// Closed once any later source has opened at or past the bucket close, or once the
				// last source is closed and its own close reaches the bucket close.
				bool isClosed = _latestSourceOpenUtc >= closeTimeUtc ||
				                (last.IsClosed && ResolveProviderCloseTimeUtc(last, closeTimeUtc) >= closeTimeUtc);
				CandleQualityFlags inheritedFlags = ordered
					.OfType<IProvenancedCandle>()
					.Aggregate(CandleQualityFlags.None, (flags, candle) => flags | candle.QualityFlags);
				// A single flagged or non-finite source volume makes the whole bucket volume NaN
				// rather than a partial sum.
				bool missingVolume = (inheritedFlags & CandleQualityFlags.VolumeUnavailable) != 0 ||
				                     ordered.Any(candle => double.IsNaN(candle.V) || double.IsInfinity(candle.V));

				return new Candle
				{
					t = ToChartTime(bucketStartUtc),
					ct = ToChartTime(closeTimeUtc),
					O = first.O,
					H = ordered.Max(candle => candle.H),
					L = ordered.Min(candle => candle.L),
					C = last.C,
					V = missingVolume ? double.NaN : ordered.Sum(candle => candle.V),
					BidVolume = ordered.Sum(candle => candle.BidVolume),
					AskVolume = ordered.Sum(candle => candle.AskVolume),
					TradeCount = ordered.Any(candle => candle.TradeCount.HasValue)
						? ordered.Sum(candle => candle.TradeCount.GetValueOrDefault())
						: null,
					IsClosed = isClosed,
					IsAggVolume = true,
					Origin = CandleOrigin.Aggregated,
					QualityFlags = inheritedFlags
				};
			}

			private static ICandle CloneSourceCandle(ICandle candle)
				=> CloneLiveCandle(candle);

			private DateTime GetBucketStartUtc(DateTime sourceOpenUtc)
			{
				if (_targetInterval <= TimeSpan.Zero)
				{
					return sourceOpenUtc;
				}

				if (_calendarMonth)
				{
					return new DateTime(sourceOpenUtc.Year, sourceOpenUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc);
				}

				// Aligns to whole multiples of the interval counted from DateTime.MinValue; for a
				// 1-hour interval, 10:37 becomes 10:00.
				long bucketTicks = sourceOpenUtc.Ticks - (sourceOpenUtc.Ticks % _targetInterval.Ticks);
				return new DateTime(bucketTicks, DateTimeKind.Utc);
			}

			private void TrimRetainedBuckets()
			{
				while (_buckets.Count > RetainedBucketCount)
				{
					_buckets.Remove(_buckets.Keys.First());
				}
			}

			/// <summary>
			/// Uses the provider close time first, then the chart close time, then the fallback. A
			/// closed source with neither time therefore counts as reaching the bucket close.
			/// </summary>
			private static DateTime ResolveProviderCloseTimeUtc(ICandle candle, DateTime fallback)
			{
				if (candle is KucoinLiveCandle live && live.ProviderCloseTimeUtc != default)
				{
					return EnsureUtc(live.ProviderCloseTimeUtc);
				}

				DateTime ckTimeUtc = ChartTimeToUtc(candle?.ct ?? default);
				return ckTimeUtc == default ? fallback : ckTimeUtc;
			}
		}
	}
}
