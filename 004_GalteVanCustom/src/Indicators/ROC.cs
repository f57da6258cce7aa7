/*
 * Plots the rate of change in a pane of its own. SetDefaults makes the plot, DataLoaded makes the
 * one series that draws it, and each bar then writes one value.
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
    /// Rate of change in percent: 100 × (input now − input Period bars ago) / input Period bars ago
    /// (the first bar's while fewer bars exist); 0 against a zero input.
    /// </summary>
    public class ROC : Indicator
    {
        private const string IndicatorName = "ROC";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _roc;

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
                _plot = IndicatorOutput.AddPlot(this, "ROC", AddPane(IndicatorName));
            }
            else if (State == State.DataLoaded)
            {
                _roc = IndicatorOutput.AddSeries(this, _plot);
            }
        }

        public override void OnBarUpdate()
        {
            // The index is capped at CurrentBar − 1, the first bar, so it never reaches before the
            // data. Example: Period 14 on bar 5 reads Input[4]; on the first bar it reads
            // Input[0], which gives 0.
            double previous = Input[Math.Min(Period, CurrentBar - 1)];
            // Example: an input of 110 now against 100 Period bars ago gives 100 × 10 / 100 = 10.
            _roc[0] = previous == 0 ? 0 : 100 * (Input[0] - previous) / previous;
        }
    }
}
