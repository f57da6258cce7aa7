/*
 * Builds a Hull moving average in two stages per bar. A hidden series holds 2 × WMA(Period / 2) −
 * WMA(Period) of the input, and the plotted series is a weighted average of that hidden series.
 * Both series are created at DataLoaded against the plot made in SetDefaults.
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
    /// Hull moving average: the weighted average, over the square root of Period bars, of
    /// 2 × WMA(Period / 2) − WMA(Period). Period 16 takes 2 × WMA(8) − WMA(16) and weights it over 4
    /// bars.
    /// </summary>
    public class HMA : Indicator
    {
        private const string IndicatorName = "HMA";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _hma;
        /// <summary>
        /// _difference has no plot. It is only an intermediate that the second stage reads back,
        /// including earlier bars.
        /// </summary>
        private Series<double> _difference;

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
                Period = 21;
                _plot = IndicatorOutput.AddPlot(this, "HMA");
            }
            else if (State == State.DataLoaded)
            {
                _hma = IndicatorOutput.AddSeries(this, _plot);
                _difference = IndicatorOutput.AddSeries(this);
            }
        }

        public override void OnBarUpdate()
        {
            // Period / 2 is integer division, so the default 21 gives WMA(10).
            _difference[0] = 2 * IndicatorMath.Weighted(Input, Period / 2, CurrentBar) - IndicatorMath.Weighted(Input, Period, CurrentBar);
            // Must run after the line above, because it averages _difference including the value
            // just stored. The (int) cast truncates the root, so 21 gives √21 ≈ 4.58, which
            // becomes 4 bars.
            _hma[0] = IndicatorMath.Weighted(_difference, (int)Math.Sqrt(Period), CurrentBar);
        }
    }
}
