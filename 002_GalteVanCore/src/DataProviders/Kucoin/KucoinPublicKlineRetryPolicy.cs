/*
 * Computes the retry delay for public kline requests: a base of 2^(failures-1) seconds, capped at
 * 30, plus jitter of up to 25% of the base that never pushes the total past 30 seconds.
 */
using System;

namespace GalteVan.Core.DataProviders.Kucoin
{
    internal static class KucoinPublicKlineRetryPolicy
    {
        private const double MaximumDelaySeconds = 30;

        public static TimeSpan GetDelay(int consecutiveFailures, double jitterUnit)
        {
            var failures = Math.Max(1, consecutiveFailures);
            var baseSeconds = Math.Min(MaximumDelaySeconds, Math.Pow(2, Math.Min(5, failures - 1)));
            var boundedJitterUnit = Math.Clamp(jitterUnit, 0, 1);
            var jitterCapacity = MaximumDelaySeconds - baseSeconds;
            // For example, 3 failures with jitter 0.5 gives a base of 4 and jitter of 0.5, so 4.5
            // s; at 6 failures the base is capped at 30, which leaves no room for jitter.
            var jitterSeconds = Math.Min(jitterCapacity, baseSeconds * 0.25 * boundedJitterUnit);
            return TimeSpan.FromSeconds(baseSeconds + jitterSeconds);
        }
    }
}
