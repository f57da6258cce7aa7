/*
 * Tracks the lowest input over a sliding window of Period bars and draws it on the price chart.
 * The plot is created at SetDefaults and the series tied to it at DataLoaded.
 */
using System.ComponentModel.DataAnnotations;
using GalteVan.Chart.Classes;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Lowest input over the last Period bars, the current one included.
    /// </summary>
    public class Min : Indicator
    {
        private const string IndicatorName = "Min";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _lowest;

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
                _plot = IndicatorOutput.AddPlot(this, "Min");
            }
            else if (State == State.DataLoaded)
            {
                _lowest = IndicatorOutput.AddSeries(this, _plot);
            }
        }

        public override void OnBarUpdate()
        {
            // Input goes in as a series so the call can scan back Period bars. CurrentBar gives
            // the number of bars available, so the window never has to reach past the oldest one.
            _lowest[0] = IndicatorMath.Lowest(Input, Period, CurrentBar);
        }
    }
}
