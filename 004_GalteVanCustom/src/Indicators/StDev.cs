/*
 * Measures how widely the input spreads over the last Period bars and plots that, one value per
 * bar, in a separate pane.
 */
using System.ComponentModel.DataAnnotations;
using GalteVan.Chart.Classes;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Population standard deviation of the last Period inputs around their mean, in its own pane.
    /// </summary>
    public class StDev : Indicator
    {
        private const string IndicatorName = "StDev";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _stDev;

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
                // AddPane places the line in a new pane instead of over the price.
                _plot = IndicatorOutput.AddPlot(this, "StDev", AddPane(IndicatorName));
            }
            else if (State == State.DataLoaded)
            {
                _stDev = IndicatorOutput.AddSeries(this, _plot);
            }
        }

        public override void OnBarUpdate()
        {
            // The population form divides by the count, not by count − 1. Inputs 1, 2 and 3 have
            // mean 2 and squared gaps summing to 2, so the deviation is √(2/3) ≈ 0.82.
            _stDev[0] = IndicatorMath.Deviation(Input, Period, CurrentBar);
        }
    }
}
