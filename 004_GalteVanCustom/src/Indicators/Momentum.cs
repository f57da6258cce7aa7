/*
 * Plots, in its own pane, how far the input has moved over Period bars by subtracting an earlier
 * input from the current one. The look-back is capped while fewer than Period bars exist.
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
    /// Input now minus the input Period bars ago (the first bar's while fewer bars exist).
    /// </summary>
    public class Momentum : Indicator
    {
        private const string IndicatorName = "Momentum";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _momentum;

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
                _plot = IndicatorOutput.AddPlot(this, "Momentum", AddPane(IndicatorName));
            }
            else if (State == State.DataLoaded)
            {
                _momentum = IndicatorOutput.AddSeries(this, _plot);
            }
        }

        public override void OnBarUpdate()
        {
            // Math.Min caps the index at CurrentBar - 1, the oldest bar loaded. With Period 14 on
            // the fifth bar the index is 4, so the change is measured from the first bar. Example:
            // input 110 now and 100 at that index give 10.
            _momentum[0] = Input[0] - Input[Math.Min(Period, CurrentBar - 1)];
        }
    }
}
