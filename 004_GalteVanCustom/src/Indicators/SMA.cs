/*
 * Plots the simple moving average of the input on the price chart, one value per bar. Period is
 * set with the defaults, and the series is bound to its plot when data loads.
 */
using System.ComponentModel.DataAnnotations;
using GalteVan.Chart.Classes;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Simple moving average: the mean of the last Period inputs.
    /// </summary>
    public class SMA : Indicator
    {
        private const string IndicatorName = "SMA";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        /// <summary>
        /// _sma is private. Unlike EMA's MA, no public series exposes this average.
        /// </summary>
        private Series<double> _sma;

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
                _plot = IndicatorOutput.AddPlot(this, "SMA");
            }
            else if (State == State.DataLoaded)
            {
                _sma = IndicatorOutput.AddSeries(this, _plot);
            }
        }

        public override void OnBarUpdate()
        {
            // The whole Input series is passed because the mean needs the last Period values, and
            // CurrentBar gives the count of bars available. Example: Period 3 with inputs 10, 11
            // and 12 gives 11.
            _sma[0] = IndicatorMath.Average(Input, Period, CurrentBar);
        }
    }
}
