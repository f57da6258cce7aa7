using System;
using GalteVan.Chart.Interfaces;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Window sums of the standard indicators. bars is how many bars of the series hold values
    /// (CurrentBar for a series written from the first bar): while fewer than period exist, the
    /// window is the bars there are. A period below 1 counts as 1.
    /// </summary>
    internal static class IndicatorMath
    {
        internal static int Window(int period, int bars) => Math.Min(Math.Max(1, period), bars);

        internal static double Average(ISeries<double> series, int period, int bars)
        {
            int count = Window(period, bars);
            double sum = 0;
            for (int i = 0; i < count; i++)
                sum += series[i];

            return count > 0 ? sum / count : 0;
        }

        /// <summary>
        /// Population standard deviation: the square root of the mean squared distance from the
        /// window's mean.
        /// </summary>
        internal static double Deviation(ISeries<double> series, int period, int bars)
        {
            int count = Window(period, bars);
            double mean = Average(series, period, bars);
            double sum = 0;
            for (int i = 0; i < count; i++)
                sum += (series[i] - mean) * (series[i] - mean);

            return count > 0 ? Math.Sqrt(sum / count) : 0;
        }

        /// <summary>
        /// Linearly weighted mean: the newest value weighs count, the oldest 1. Example: 1, 2, 3
        /// (newest last) give (1 + 4 + 9) / 6.
        /// </summary>
        internal static double Weighted(ISeries<double> series, int period, int bars)
        {
            int count = Window(period, bars);
            double sum = 0;
            double weights = 0;
            for (int i = 0; i < count; i++)
            {
                sum += (count - i) * series[i];
                weights += count - i;
            }

            return weights > 0 ? sum / weights : 0;
        }

        internal static double Highest(ISeries<double> series, int period, int bars)
        {
            int count = Window(period, bars);
            double highest = count > 0 ? series[0] : 0;
            for (int i = 1; i < count; i++)
                highest = Math.Max(highest, series[i]);

            return highest;
        }

        internal static double Lowest(ISeries<double> series, int period, int bars)
        {
            int count = Window(period, bars);
            double lowest = count > 0 ? series[0] : 0;
            for (int i = 1; i < count; i++)
                lowest = Math.Min(lowest, series[i]);

            return lowest;
        }

        /// <summary>
        /// The bar's high − low, stretched to the previous close when the bar gaps away from it (from
        /// the second bar on).
        /// </summary>
        internal static double TrueRange(ISeries<double> high, ISeries<double> low, ISeries<double> close, int bars)
        {
            double range = high[0] - low[0];
            return bars <= 1 ? range : Math.Max(range, Math.Max(Math.Abs(high[0] - close[1]), Math.Abs(low[0] - close[1])));
        }

        /// <summary>
        /// The next exponential average: the first value starts it, then each value moves it
        /// 2 / (period + 1) of the way. Example: period 3 moves half-way, so 10 then 20 give 15.
        /// </summary>
        internal static double Ema(ISeries<double> average, double value, int period, int bars)
        {
            return bars <= 1 ? value : average[1] + (2.0 / (Math.Max(1, period) + 1)) * (value - average[1]);
        }

        /// <summary>
        /// Wilder's smoothing, ((n - 1) × previous + value) / n, with n the window: until period
        /// values exist this is their plain mean, after that each value weighs 1 / period.
        /// </summary>
        internal static double Wilder(ISeries<double> average, double value, int period, int bars)
        {
            int n = Window(period, bars);
            return bars <= 1 ? value : ((n - 1) * average[1] + value) / n;
        }
    }
}
