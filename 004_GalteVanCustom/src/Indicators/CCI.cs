/*
 * Indicator that stores each bar's typical price in a hidden series and compares the current value
 * with the window's average, scaled by the window's mean absolute deviation. The plot and its pane
 * are created at defaults time. The series are created at DataLoaded, before any OnBarUpdate.
 */
using System;
using System.ComponentModel.DataAnnotations;
using GalteVan.Chart.Classes;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Commodity channel index of the bars' typical price (high + low + close) / 3: its distance
    /// from its SMA over Period, divided by 0.015 × the mean absolute deviation from that SMA; 0
    /// when there is no deviation.
    /// </summary>
    public class CCI : Indicator
    {
        private const string IndicatorName = "CCI";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _cci;
        private Series<double> _typical;

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Period", GroupName = Parameters, Order = 1)]
        public int Period { get; set; }

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                Period = 14;
                _plot = IndicatorOutput.AddPlot(this, "CCI", AddPane(IndicatorName));
            }
            else if (State == State.DataLoaded)
            {
                _cci = IndicatorOutput.AddSeries(this, _plot);
                _typical = IndicatorOutput.AddSeries(this);
            }
        }

        public override void OnBarUpdate()
        {
            // The typical price is kept in a series so that the deviation loop can read earlier
            // bars' values by index.
            _typical[0] = (High[0] + Low[0] + Close[0]) / 3.0;
            double mean = IndicatorMath.Average(_typical, Period, CurrentBar);
            // The loop and the divisor both use count, so the mean deviation averages exactly the
            // bars that were summed.
            int count = IndicatorMath.Window(Period, CurrentBar);
            double deviation = 0;
            for (int i = 0; i < count; i++)
                deviation += Math.Abs(_typical[i] - mean);

            deviation /= count;
            // Example: typical 102, mean 100 and mean deviation 2 give 2 / 0.03 ≈ 66.7. A flat
            // window yields 0 instead of a division by zero.
            _cci[0] = deviation == 0 ? 0 : (_typical[0] - mean) / (0.015 * deviation);
        }
    }
}
