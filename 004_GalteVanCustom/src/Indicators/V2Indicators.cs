/*
 * Adds script-facing indicator types and the helper methods that fetch them. Most V2 types inherit
 * their base calculation unchanged. The ATR, EMA and VWAP types replace the per-bar update with
 * their own arithmetic, which reads the previous bar's output back from the series. The extension
 * methods pass GetOrCreateIndicator a predicate that compares every parameter and an action that
 * assigns those same values, so both lambdas must change together when a parameter is added.
 */
using System;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Smooths the true range into ATRValue. Bar 0 is skipped, so bar 1 seeds the average and later
    /// bars blend into it.
    /// </summary>
    public sealed class V2ATR : ATR
    {
        public override void OnBarUpdate()
        {
            // Bar 0 writes neither TrueRange nor ATRValue, so nothing here relies on its slot.
            if (CurrentBar < 1)
                return;

            double trueRange = High[0] - Low[0];
            // On bar 1 the true range stays High minus Low, because the prior-close gaps are only
            // added from bar 2 on.
            if (CurrentBar > 1)
            {
                trueRange = Math.Max(trueRange, Math.Abs(High[0] - Close[1]));
                trueRange = Math.Max(trueRange, Math.Abs(Low[0] - Close[1]));
            }

            TrueRange[0] = trueRange;

            // Seeds the average with the first true range, so the recursive formula below always
            // has a previous value to read.
            if (CurrentBar == 1)
            {
                ATRValue[0] = trueRange;
                return;
            }

            // Caps the divisor at the bars seen so far, and floors Period at 1 so a zero or
            // negative Period cannot divide by zero. With Period 14 on bar 3 the divisor is 3,
            // giving (2 × previous + TR) / 3; from bar 14 on, 14 is used.
            int effectivePeriod = Math.Min(CurrentBar, Math.Max(1, Period));
            ATRValue[0] = (((effectivePeriod - 1.0) * ATRValue[1]) + trueRange) / effectivePeriod;
        }
    }

    /// <summary>
    /// Exponential moving average of Input, seeded with the first input it processes.
    /// </summary>
    public sealed class V2EMA : EMA
    {
        public override void OnBarUpdate()
        {
            // A non-positive Period would make alpha meaningless, so output is pinned to 0
            // instead.
            if (Period <= 0 || CurrentBar < 1)
            {
                MA[0] = 0;
                return;
            }

            // Starts from the raw input rather than an average, so early values follow the first
            // bar closely.
            if (CurrentBar == 1)
            {
                MA[0] = Input[0];
                return;
            }

            // Standard EMA weight: Period 9 gives alpha 0.2, so each bar contributes 20% and the
            // prior MA 80%.
            double alpha = 2.0 / (Period + 1.0);
            MA[0] = (alpha * Input[0]) + ((1.0 - alpha) * MA[1]);
        }
    }

    /// <summary>
    /// Adds no behaviour; the sealed subtype is the type the matching extension method requests.
    /// </summary>
    public sealed class V2SMA : SMA
    {
    }

    public sealed class V2RSI : RSI
    {
    }

    public sealed class V2MACD : MACD
    {
    }

    public sealed class V2Stochastics : Stochastics
    {
    }

    public sealed class V2StochasticRSI : StochasticRSI
    {
    }

    public sealed class V2StDev : StDev
    {
    }

    public sealed class V2BollingerBands : BollingerBands
    {
    }

    public sealed class V2ADXSuit : ADXSuit
    {
    }

    /// <summary>
    /// Volume-weighted average of the typical price (H+L+C)/3, restarted each trading session. The
    /// running totals live in the fields below, so bars must arrive in order on one instance.
    /// </summary>
    public sealed class V2VWAP : VWAP
    {
        /// <summary>
        /// Nullable so the first bar never matches and always resets the totals.
        /// </summary>
        private DateTime? _activeSessionDate;
        private double _cumulativeTypicalVolume;
        private double _cumulativeVolume;

        public override void OnBarUpdate()
        {
            DateTime currentTime = DateTime[0];
            TimeSpan sessionStart = new TimeSpan(SessionStartHour, SessionStartMin, 0);
            // Bars before the session start count toward the previous day. With a 18:00 start, a
            // bar at 02:30 on the 10th belongs to the 9th's session.
            DateTime tradingDay = currentTime.TimeOfDay < sessionStart
                ? currentTime.Date.AddDays(-1)
                : currentTime.Date;

            // A new trading day clears both totals, so the average never carries volume across
            // sessions.
            if (_activeSessionDate != tradingDay)
            {
                _activeSessionDate = tradingDay;
                _cumulativeTypicalVolume = 0.0;
                _cumulativeVolume = 0.0;
            }

            double barVolume = Volume[0];
            _cumulativeVolume += barVolume;
            _cumulativeTypicalVolume += barVolume * ((High[0] + Low[0] + Close[0]) / 3.0);
            // With no volume accumulated yet, the division is avoided and the bar's own typical
            // price is reported.
            VWAPVal[0] = _cumulativeVolume > 0
                ? _cumulativeTypicalVolume / _cumulativeVolume
                : (High[0] + Low[0] + Close[0]) / 3.0;
        }
    }

    /// <summary>
    /// Each pair of overloads differs only by input. The shorter form passes null, and the longer
    /// form hands that input through to GetOrCreateIndicator.
    /// </summary>
    public static class ScriptApiV2IndicatorExtensions
    {
        public static V2ATR ATR(
            this ScriptApiV2 api,
            int period,
            ScriptOptions? options = null)
            => ATR(api, null, period, options);

        public static V2ATR ATR(
            this ScriptApiV2 api,
            ISeries<double>? input,
            int period,
            ScriptOptions? options = null)
            => api.GetOrCreateIndicator<V2ATR>(
                input,
                item => item.Period == period,
                item => item.Period = period,
                options);

        public static V2EMA EMA(
            this ScriptApiV2 api,
            int period,
            ScriptOptions? options = null)
            => EMA(api, null, period, options);

        public static V2EMA EMA(
            this ScriptApiV2 api,
            ISeries<double>? input,
            int period,
            ScriptOptions? options = null)
            => api.GetOrCreateIndicator<V2EMA>(
                input,
                item => item.Period == period,
                item => item.Period = period,
                options);

        public static V2SMA SMA(
            this ScriptApiV2 api,
            int period,
            ScriptOptions? options = null)
            => SMA(api, null, period, options);

        public static V2SMA SMA(
            this ScriptApiV2 api,
            ISeries<double>? input,
            int period,
            ScriptOptions? options = null)
            => api.GetOrCreateIndicator<V2SMA>(
                input,
                item => item.Period == period,
                item => item.Period = period,
                options);

        public static V2RSI RSI(
            this ScriptApiV2 api,
            int period,
            int smooth = 3,
            ScriptOptions? options = null)
            => RSI(api, null, period, smooth, options);

        /// <summary>
        /// Smooth defaults to 3 and takes part in the match, so RSI(14) and RSI(14, 5) are told
        /// apart.
        /// </summary>
        public static V2RSI RSI(
            this ScriptApiV2 api,
            ISeries<double>? input,
            int period,
            int smooth = 3,
            ScriptOptions? options = null)
            => api.GetOrCreateIndicator<V2RSI>(
                input,
                item => item.Period == period && item.Smooth == smooth,
                item =>
                {
                    item.Period = period;
                    item.Smooth = smooth;
                },
                options);

        public static V2MACD MACD(
            this ScriptApiV2 api,
            int fastPeriod,
            int slowPeriod,
            int smoothPeriod,
            ScriptOptions? options = null)
            => MACD(api, null, fastPeriod, slowPeriod, smoothPeriod, options);

        /// <summary>
        /// All three periods must match. Swapping the fast and slow arguments gives a different
        /// parameter set.
        /// </summary>
        public static V2MACD MACD(
            this ScriptApiV2 api,
            ISeries<double>? input,
            int fastPeriod,
            int slowPeriod,
            int smoothPeriod,
            ScriptOptions? options = null)
            => api.GetOrCreateIndicator<V2MACD>(
                input,
                item => item.FastPeriod == fastPeriod
                    && item.SlowPeriod == slowPeriod
                    && item.SmoothPeriod == smoothPeriod,
                item =>
                {
                    item.FastPeriod = fastPeriod;
                    item.SlowPeriod = slowPeriod;
                    item.SmoothPeriod = smoothPeriod;
                },
                options);

        /// <summary>
        /// Has no input overload and always passes null input. StochasticRSI, StDev,
        /// BollingerBands, ADXSuit and VWAP below do the same.
        /// </summary>
        public static V2Stochastics Stochastics(
            this ScriptApiV2 api,
            int periodK,
            int periodD,
            int smooth,
            int threshold = 0,
            ScriptOptions? options = null)
            => api.GetOrCreateIndicator<V2Stochastics>(
                null,
                item => item.PeriodK == periodK
                    && item.PeriodD == periodD
                    && item.Smooth == smooth
                    && item.Threshold == threshold,
                item =>
                {
                    item.PeriodK = periodK;
                    item.PeriodD = periodD;
                    item.Smooth = smooth;
                    item.Threshold = threshold;
                },
                options);

        public static V2StochasticRSI StochasticRSI(
            this ScriptApiV2 api,
            int period,
            ScriptOptions? options = null)
            => api.GetOrCreateIndicator<V2StochasticRSI>(
                null,
                item => item.Period == period,
                item => item.Period = period,
                options);

        public static V2StDev StDev(
            this ScriptApiV2 api,
            int period,
            ScriptOptions? options = null)
            => api.GetOrCreateIndicator<V2StDev>(
                null,
                item => item.Period == period,
                item => item.Period = period,
                options);

        /// <summary>
        /// The multiplier is a double, so it is compared within 1e-8 instead of with ==. With that
        /// tolerance, 2.0 and a computed 1.9999999999 count as equal.
        /// </summary>
        public static V2BollingerBands BollingerBands(
            this ScriptApiV2 api,
            int period,
            double stDevMultiplier,
            ScriptOptions? options = null)
            => api.GetOrCreateIndicator<V2BollingerBands>(
                null,
                item => item.Period == period
                    && Math.Abs(item.StDevMultiplier - stDevMultiplier) < 0.00000001,
                item =>
                {
                    item.Period = period;
                    item.StDevMultiplier = stDevMultiplier;
                },
                options);

        /// <summary>
        /// SelectedView is part of the match, so the same period with different views gives
        /// separate indicators.
        /// </summary>
        public static V2ADXSuit ADXSuit(
            this ScriptApiV2 api,
            int period,
            ADXSuit.MyView selectedView,
            ScriptOptions? options = null)
            => api.GetOrCreateIndicator<V2ADXSuit>(
                null,
                item => item.Period == period && item.SelectedView == selectedView,
                item =>
                {
                    item.Period = period;
                    item.SelectedView = selectedView;
                },
                options);

        /// <summary>
        /// The method's sessionStartMinute maps onto the SessionStartMin property, which V2VWAP
        /// reads when finding the trading day.
        /// </summary>
        public static V2VWAP VWAP(
            this ScriptApiV2 api,
            int period,
            int sessionStartHour,
            int sessionStartMinute,
            ScriptOptions? options = null)
            => api.GetOrCreateIndicator<V2VWAP>(
                null,
                item => item.Period == period
                    && item.SessionStartHour == sessionStartHour
                    && item.SessionStartMin == sessionStartMinute,
                item =>
                {
                    item.Period = period;
                    item.SessionStartHour = sessionStartHour;
                    item.SessionStartMin = sessionStartMinute;
                },
                options);
    }
}
