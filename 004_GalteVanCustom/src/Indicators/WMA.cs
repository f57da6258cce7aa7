/*
 * Produces a linearly weighted moving average of the input on each bar and stores it in one series
 * in the input's pane, leaving the arithmetic to IndicatorMath.Weighted. SetDefaults creates the
 * plot that DataLoaded later binds the series to.
 */
using System.ComponentModel.DataAnnotations;
using GalteVan.Chart.Classes;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Linearly weighted moving average: over the last Period inputs the newest weighs Period and
    /// the oldest 1.
    /// </summary>
    public class WMA : Indicator
    {
        private const string IndicatorName = "WMA";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _wma;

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
                _plot = IndicatorOutput.AddPlot(this, "WMA");
            }
            else if (State == State.DataLoaded)
            {
                _wma = IndicatorOutput.AddSeries(this, _plot);
            }
        }

        public override void OnBarUpdate()
        {
            // With Period 3 and inputs 10, 11 and 12, newest last, the weights 1, 2 and 3 give 68
            // / 6 ≈ 11.33.
            _wma[0] = IndicatorMath.Weighted(Input, Period, CurrentBar);
        }
    }
}
