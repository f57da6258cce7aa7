/*
 * Serializes private KuCoin requests per market pool and keeps a pool closed for a while after a
 * rate-limited response. A caller awaits EnterAsync, which takes the pool's single slot and then
 * sleeps until the pool's block deadline has passed, and returns a lease. The caller sends its
 * request, passes the response to Observe, and disposes the lease so the next caller can enter.
 * Observe moves the deadline forward using the gw-ratelimit-reset header in milliseconds, capped
 * at ten minutes, or else an exponential backoff by attempt that is capped at 30 seconds. The
 * clock and the delay are injectable, so time can be controlled from outside.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.DataProviders.Kucoin.Enums;

namespace GalteVan.Core.DataProviders.Kucoin
{
    internal sealed class KucoinPrivateRateLimitCoordinator : IDisposable
    {
        /// <summary>
        /// Upper bound on a reset delay read from the header, so one large header value cannot
        /// stall a pool for longer than ten minutes.
        /// </summary>
        private static readonly TimeSpan MaximumHeaderDelay = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Each market type gets its own slot and deadline; GetPool sends every value other than
        /// Futures to the spot pool.
        /// </summary>
        private readonly Pool _spot = new();
        private readonly Pool _futures = new();
        /// <summary>
        /// Both the clock and the delay default to real UTC time and Task.Delay when they are not
        /// supplied.
        /// </summary>
        private readonly Func<DateTimeOffset> _clock;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        public KucoinPrivateRateLimitCoordinator(
            Func<DateTimeOffset> clock = null,
            Func<TimeSpan, CancellationToken, Task> delay = null)
        {
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
            _delay = delay ?? ((duration, cancellationToken) => Task.Delay(duration, cancellationToken));
        }

        public async Task<IDisposable> EnterAsync(
            KucoinMarketType marketType,
            CancellationToken cancellationToken = default)
        {
            var pool = GetPool(marketType);
            // The block deadline is waited out while this slot is held, so queued callers wait in
            // line behind the first one instead of all waking together when the deadline passes.
            await pool.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The deadline is re-read after each sleep, because Observe may have pushed it
                // further out in the meantime.
                while (true)
                {
                    var remainingDelay = GetRemainingDelay(pool);
                    // From here on the lease owns the slot, and the caller must dispose it to let
                    // the next caller in.
                    if (remainingDelay <= TimeSpan.Zero)
                        return new PoolLease(pool.Semaphore);
                    await _delay(remainingDelay, cancellationToken).ConfigureAwait(false);
                }
            }
            catch
            {
                // If the wait is cancelled or the delay throws, no lease was handed out, so the
                // slot has to be released here.
                pool.Semaphore.Release();
                throw;
            }
        }

        public TimeSpan Observe(
            KucoinMarketType marketType,
            HttpResponseMessage response,
            string providerCode,
            int attempt)
        {
            // Only a 429 status, provider code 429000, or a remaining count at or below zero
            // blocks the pool; any other response returns zero and leaves the pool as it is.
            if (!IsRateLimited(response, providerCode) && !HasExhaustedPool(response))
                return TimeSpan.Zero;

            var delay = ResolveResetDelay(response, attempt);
            var pool = GetPool(marketType);
            lock (pool.Sync)
            {
                // The deadline only moves forward: if the pool is blocked until 12:00:10 and the
                // candidate is 12:00:05, it stays at 12:00:10.
                var candidate = _clock() + delay;
                if (candidate > pool.BlockedUntilUtc)
                    pool.BlockedUntilUtc = candidate;
            }
            // The same delay is returned so the caller can also use it as its own wait before
            // retrying.
            return delay;
        }

        internal TimeSpan GetRemainingDelay(KucoinMarketType marketType)
        {
            return GetRemainingDelay(GetPool(marketType));
        }

        internal static bool IsRateLimited(HttpResponseMessage response, string providerCode)
        {
            // A null response compares as not 429, so the provider code alone can still mark the
            // response as rate limited.
            return response?.StatusCode == HttpStatusCode.TooManyRequests ||
                string.Equals(providerCode, "429000", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool HasExhaustedPool(HttpResponseMessage response)
        {
            // A missing or unparsable header counts as not exhausted.
            return TryReadLongHeader(response, "gw-ratelimit-remaining", out var remaining) && remaining <= 0;
        }

        internal static TimeSpan ResolveResetDelay(HttpResponseMessage response, int attempt)
        {
            // The header is in milliseconds, so "1500" gives 1.5 s; a value that is missing, zero,
            // negative or not finite falls through to the backoff.
            if (TryReadDoubleHeader(response, "gw-ratelimit-reset", out var resetMs) && resetMs > 0)
                return ClampHeaderDelay(TimeSpan.FromMilliseconds(resetMs));

            // Attempt 1 gives 1 s, 2 gives 2 s, 3 gives 4 s, 5 gives 16 s, and 6 or more gives 30
            // s; an attempt of zero or less is treated as 1 s.
            return TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Max(0, attempt - 1))));
        }

        private static TimeSpan ClampHeaderDelay(TimeSpan delay)
        {
            if (delay <= TimeSpan.Zero)
                return TimeSpan.Zero;
            return delay > MaximumHeaderDelay ? MaximumHeaderDelay : delay;
        }

        private TimeSpan GetRemainingDelay(Pool pool)
        {
            lock (pool.Sync)
            {
                // BlockedUntilUtc starts at MinValue, so before any block this difference is
                // hugely negative and is clamped to zero.
                var remainingDelay = pool.BlockedUntilUtc - _clock();
                return remainingDelay > TimeSpan.Zero ? remainingDelay : TimeSpan.Zero;
            }
        }

        private Pool GetPool(KucoinMarketType marketType)
        {
            return marketType == KucoinMarketType.Futures ? _futures : _spot;
        }

        private static bool TryReadLongHeader(HttpResponseMessage response, string name, out long value)
        {
            value = 0;
            // Only the first value of the header is parsed, with the invariant culture.
            return response != null &&
                response.Headers.TryGetValues(name, out var values) &&
                long.TryParse(values.FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryReadDoubleHeader(HttpResponseMessage response, string name, out double value)
        {
            value = 0;
            return response != null &&
                response.Headers.TryGetValues(name, out var values) &&
                double.TryParse(values.FirstOrDefault(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                double.IsFinite(value);
        }

        public void Dispose()
        {
            _spot.Semaphore.Dispose();
            _futures.Semaphore.Dispose();
        }

        private sealed class Pool
        {
            /// <summary>
            /// The semaphore has one slot, so each pool lets only one request through at a time.
            /// </summary>
            public SemaphoreSlim Semaphore { get; } = new(1, 1);
            public DateTimeOffset BlockedUntilUtc { get; set; } = DateTimeOffset.MinValue;
            /// <summary>
            /// Sync guards the deadline on its own, because Observe writes it without holding the
            /// semaphore.
            /// </summary>
            public object Sync { get; } = new();
        }

        private sealed class PoolLease : IDisposable
        {
            private SemaphoreSlim _semaphore;

            public PoolLease(SemaphoreSlim semaphore)
            {
                _semaphore = semaphore;
            }

            public void Dispose()
            {
                // Exchanging the field to null means only the first Dispose releases the slot, so
                // a repeated Dispose cannot over-release it.
                Interlocked.Exchange(ref _semaphore, null)?.Release();
            }
        }
    }
}
