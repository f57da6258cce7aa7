/*
 * Computes, on every bar, a volume-weighted average of the input over a window sized by Period and
 * CurrentBar, and writes it to one output series drawn in the input's pane. The plot is created at
 * SetDefaults and the series only at DataLoaded, so the series always binds to a plot that already
 * exists.
 */
using System.ComponentModel.DataAnnotations;
using GalteVan.Chart.Classes;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Volume-weighted moving average: the last Period inputs, each weighted by its bar's volume.
    /// Without volume in the window it is the current input.
    /// </summary>
    public class VWMA : Indicator
    {
        private const string IndicatorName = "VWMA";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _vwma;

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
                _plot = IndicatorOutput.AddPlot(this, "VWMA");
            }
            else if (State == State.DataLoaded)
            {
                _vwma = IndicatorOutput.AddSeries(this, _plot);
            }
        }

        public override void OnBarUpdate()
        {
            int count = IndicatorMath.Window(Period, CurrentBar);
            double priceVolume = 0;
            double volume = 0;
            for (int i = 0; i < count; i++)
            {
                // Index 0 is the current bar, so the loop walks back count bars; for inputs 12 and
                // 10 with volumes 300 and 100 the sums are 4600 and 400, giving 11.5.
                priceVolume += Input[i] * Volume[i];
                volume += Volume[i];
            }

            _vwma[0] = volume > 0 ? priceVolume / volume : Input[0];
        }
    }
}
