/*
 * Ranks an inner RSI against its own recent range and plots the result, from 0 to 1, in a separate
 * pane. The inner RSI is created when data loads, over the same input and Period with a Smooth of
 * 1. Each bar reads its highest and lowest values over Period bars.
 */
using System.ComponentModel.DataAnnotations;
using GalteVan.Chart.Classes;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Stochastic RSI: where RSI(Period) stands between its lowest and highest of the last Period
    /// bars, from 0 (at the lowest) to 1 (at the highest); 0 while they are equal.
    /// </summary>
    public class StochasticRSI : Indicator
    {
        private const string IndicatorName = "Stochastic RSI";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _stochasticRsi;
        /// <summary>
        /// _rsi is a full RSI indicator, read here as a series of its values; its Avg line is never
        /// used.
        /// </summary>
        private RSI _rsi;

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
                _plot = IndicatorOutput.AddPlot(this, "StochRSI", AddPane(IndicatorName));
            }
            else if (State == State.DataLoaded)
            {
                _stochasticRsi = IndicatorOutput.AddSeries(this, _plot);
                // Created at DataLoaded, not SetDefaults, because the input series is needed.
                _rsi = RSI(Input, Period, 1);
            }
        }

        public override void OnBarUpdate()
        {
            double highest = IndicatorMath.Highest(_rsi, Period, CurrentBar);
            double lowest = IndicatorMath.Lowest(_rsi, Period, CurrentBar);
            // A flat range would divide by zero, so it yields 0. Example: RSI 60 with lowest 40
            // and highest 80 gives 20 / 40 = 0.5.
            _stochasticRsi[0] = highest == lowest ? 0 : (_rsi[0] - lowest) / (highest - lowest);
        }
    }
}
