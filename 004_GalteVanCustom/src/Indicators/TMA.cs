using System.ComponentModel.DataAnnotations;
using GalteVan.Chart.Classes;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Triangular moving average: an SMA of an SMA whose lengths add up to Period + 1, so the
    /// weights over the last Period inputs rise to the middle and fall again. Period 5 averages
    /// SMA(3) over 3 bars; Period 6 averages SMA(3) over 4 bars.
    /// </summary>
    public class TMA : Indicator
    {
        private const string IndicatorName = "TMA";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _tma;
        private Series<double> _inner;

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
                Period = 15;
                _plot = IndicatorOutput.AddPlot(this, "TMA");
            }
            else if (State == State.DataLoaded)
            {
                _tma = IndicatorOutput.AddSeries(this, _plot);
                _inner = IndicatorOutput.AddSeries(this);
            }
        }

        public override void OnBarUpdate()
        {
            int inner = (Period + 1) / 2;
            _inner[0] = IndicatorMath.Average(Input, inner, CurrentBar);
            _tma[0] = IndicatorMath.Average(_inner, Period + 1 - inner, CurrentBar);
        }
    }
}
