/*
 * Plans paged KuCoin Futures candle downloads. ResolveNextCursor picks where the next page starts
 * from the latest candle inside the requested window. GetRequestBudget bounds how many requests a
 * range may take, and MultiplyClamped and AddClamped do time arithmetic that saturates instead of
 * overflowing. KucoinHistoricalPage pairs a page's candles with whether the fetch was
 * authoritative, the flag ResolveNextCursor demands before advancing. The cursor returned never
 * passes overallEndUtc.
 */
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.Kucoin
{
    internal sealed record KucoinHistoricalPage(
        bool IsAuthoritative,
        IReadOnlyList<IHistoricalCandle> Candles);

    internal static class KucoinFuturesHistoricalPagination
    {
        public static DateTime ResolveNextCursor(
            DateTime requestStartUtc, DateTime plannedRequestEndUtc, DateTime overallEndUtc, TimeSpan interval, bool pageIsAuthoritative, IEnumerable<IHistoricalCandle>? returnedCandles)
        {
            // Throws rather than returning a cursor, so a failed page cannot move paging past its
            // range.
            if (!pageIsAuthoritative)
                throw new InvalidOperationException("A failed KuCoin Futures kline page cannot advance the historical cursor.");
            // An empty range or a non-positive interval ends paging at once.
            if (overallEndUtc <= requestStartUtc || interval <= TimeSpan.Zero)
                return overallEndUtc;

            // Only candles whose UTC open time falls inside requestStartUtc through
            // plannedRequestEndUtc count. A null list or no match gives MinValue.
            var lastOpenUtc = returnedCandles is null ? DateTime.MinValue : returnedCandles
                .Where(candle => candle is not null)
                .Select(candle => EnsureUtc(candle.Time))
                .Where(openUtc => openUtc >= requestStartUtc && openUtc <= plannedRequestEndUtc)
                .DefaultIfEmpty(DateTime.MinValue)
                .Max();
            // With no usable candle, the cursor jumps to the planned end, capped at the overall
            // end, so an empty page still makes progress.
            if (lastOpenUtc == DateTime.MinValue)
                return MinUtc(plannedRequestEndUtc, overallEndUtc);

            // E.g. last open 10:05, interval 1 minute and overall end 12:00 give 10:06.
            var nextCursor = AddClamped(lastOpenUtc, interval, overallEndUtc);
            if (nextCursor <= requestStartUtc)
                return MinUtc(plannedRequestEndUtc, overallEndUtc);
            if (nextCursor > overallEndUtc)
                return overallEndUtc;
            return nextCursor;
        }

        public static int GetRequestBudget(DateTime startUtc, DateTime endUtc, TimeSpan interval)
        {
            if (endUtc <= startUtc || interval <= TimeSpan.Zero)
                return 0;

            // E.g. 10 hours at a 1-hour interval gives 10 + 2 = 12 requests, at least 1 and capped
            // at int.MaxValue.
            var expectedRequests = Math.Ceiling((endUtc - startUtc).Ticks / (double)interval.Ticks);
            return (int)Math.Min(int.MaxValue, Math.Max(1, expectedRequests + 2));
        }

        public static TimeSpan MultiplyClamped(TimeSpan interval, int factor)
        {
            if (interval <= TimeSpan.Zero || factor <= 0)
                return TimeSpan.Zero;
            // Dividing MaxValue by the factor tests for overflow before multiplying; a product
            // that would be too large saturates to TimeSpan.MaxValue.
            return interval.Ticks > TimeSpan.MaxValue.Ticks / factor
                ? TimeSpan.MaxValue
                : TimeSpan.FromTicks(interval.Ticks * factor);
        }

        public static DateTime AddClamped(DateTime value, TimeSpan increment, DateTime upperBound)
        {
            // A value at or past the bound returns the bound; a non-positive increment leaves a
            // value below the bound unchanged.
            if (value >= upperBound || increment <= TimeSpan.Zero)
                return value < upperBound ? value : upperBound;

            var remainingTicks = upperBound.Ticks - value.Ticks;
            // Comparing with the remaining ticks avoids calling AddTicks past the bound.
            return increment.Ticks >= remainingTicks ? upperBound : value.AddTicks(increment.Ticks);
        }

        /// <summary>
        /// Unspecified times are taken as already UTC, without shifting.
        /// </summary>
        private static DateTime EnsureUtc(DateTime value) => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

        private static DateTime MinUtc(DateTime left, DateTime right) => left <= right ? left : right;
    }
}
