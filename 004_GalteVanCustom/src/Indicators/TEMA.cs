/*
 * Computes a triple exponential moving average. Three chained EMAs of the same Period, each
 * smoothing the one before, are combined into the plotted _tema. The three EMA series have no plot
 * and only hold history for the next bar.
 */
using System.ComponentModel.DataAnnotations;
using GalteVan.Chart.Classes;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Triple exponential moving average: 3 × EMA − 3 × EMA(EMA) + EMA(EMA(EMA)), each of Period.
    /// </summary>
    public class TEMA : Indicator
    {
        private const string IndicatorName = "TEMA";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _tema;
        private Series<double> _ema1;
        private Series<double> _ema2;
        private Series<double> _ema3;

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
                _plot = IndicatorOutput.AddPlot(this, "TEMA");
            }
            else if (State == State.DataLoaded)
            {
                _tema = IndicatorOutput.AddSeries(this, _plot);
                _ema1 = IndicatorOutput.AddSeries(this);
                _ema2 = IndicatorOutput.AddSeries(this);
                _ema3 = IndicatorOutput.AddSeries(this);
            }
        }

        public override void OnBarUpdate()
        {
            // Chain order matters: each line reads the [0] value the line above just stored, so
            // EMA(EMA) and EMA(EMA(EMA)) see this bar's input.
            _ema1[0] = IndicatorMath.Ema(_ema1, Input[0], Period, CurrentBar);
            _ema2[0] = IndicatorMath.Ema(_ema2, _ema1[0], Period, CurrentBar);
            _ema3[0] = IndicatorMath.Ema(_ema3, _ema2[0], Period, CurrentBar);
            // The weights 3, −3 and 1 sum to 1, so when all three EMAs equal a flat input the
            // result is that input. Example: EMAs of 10, 9 and 8 give 30 − 27 + 8 = 11.
            _tema[0] = 3 * _ema1[0] - 3 * _ema2[0] + _ema3[0];
        }
    }
}
