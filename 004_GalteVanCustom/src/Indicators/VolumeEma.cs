/*
 * Smooths each bar's volume with an exponential moving average and draws it in a separate pane,
 * which is created along with the plot at SetDefaults. The output series is attached at
 * DataLoaded, once that plot exists.
 */
using System.ComponentModel.DataAnnotations;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Controls;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Exponential moving average of the bars' volume, drawn in its own pane.
    /// </summary>
    public class VolumeEma : Indicator
    {
        private const string IndicatorName = "Volume EMA";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _volumeEma;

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
                _plot = IndicatorOutput.AddPlot(this, "Volume EMA", AddPane(IndicatorName));
            }
            else if (State == State.DataLoaded)
            {
                _volumeEma = IndicatorOutput.AddSeries(this, _plot);
            }
        }

        public override void OnBarUpdate()
        {
            // IndicatorMath.Ema is handed the series it writes into, together with this bar's
            // volume, Period and CurrentBar, and its result becomes the value at index 0, the
            // current bar.
            _volumeEma[0] = IndicatorMath.Ema(_volumeEma, Volume[0], Period, CurrentBar);
        }
    }
}
