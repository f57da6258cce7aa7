using System;
using System.ComponentModel.DataAnnotations;
using GalteVan.Chart.Classes;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Wilder's parabolic stop and reverse. The first bar starts a rise with the stop at its low.
    /// Each bar the stop moves the acceleration factor (AF) of the way to the extreme point (EP,
    /// the highest high of a rise or the lowest low of a fall), never into the last two bars'
    /// range; a new extreme adds AccelerationStep to AF, up to AccelerationMax. A bar that crosses
    /// the stop reverses the trend: the stop jumps to the old extreme (or past this bar), the bar's
    /// own extreme becomes EP and AF starts again at Acceleration.
    /// </summary>
    public class ParabolicSAR : Indicator
    {
        private const string IndicatorName = "Parabolic SAR";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _sar;
        private Series<double> _factor;
        private Series<double> _extreme;
        private Series<double> _direction;

        [GalteVanProperty]
        [Range(0d, 1d)]
        [Display(Name = "Acceleration", GroupName = Parameters, Order = 1)]
        public double Acceleration { get; set; }

        [GalteVanProperty]
        [Range(0d, 1d)]
        [Display(Name = "Acceleration Max", GroupName = Parameters, Order = 2)]
        public double AccelerationMax { get; set; }

        [GalteVanProperty]
        [Range(0d, 1d)]
        [Display(Name = "Acceleration Step", GroupName = Parameters, Order = 3)]
        public double AccelerationStep { get; set; }

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                Acceleration = 0.02;
                AccelerationMax = 0.2;
                AccelerationStep = 0.02;
                _plot = IndicatorOutput.AddPlot(this, "SAR");
            }
            else if (State == State.DataLoaded)
            {
                _sar = IndicatorOutput.AddSeries(this, _plot);
                _factor = IndicatorOutput.AddSeries(this);
                _extreme = IndicatorOutput.AddSeries(this);
                _direction = IndicatorOutput.AddSeries(this);
            }
        }

        public override void OnBarUpdate()
        {
            if (CurrentBar <= 1)
            {
                _sar[0] = Low[0];
                _extreme[0] = High[0];
                _factor[0] = Acceleration;
                _direction[0] = 1;
                return;
            }

            bool rising = _direction[1] > 0;
            double extreme = _extreme[1];
            double factor = _factor[1];
            double sar = _sar[1] + factor * (extreme - _sar[1]);
            double olderLow = CurrentBar > 2 ? Low[2] : Low[1];
            double olderHigh = CurrentBar > 2 ? High[2] : High[1];

            if (rising)
            {
                sar = Math.Min(sar, Math.Min(Low[1], olderLow));
                if (Low[0] < sar)
                {
                    rising = false;
                    sar = Math.Max(extreme, High[0]);
                    extreme = Low[0];
                    factor = Acceleration;
                }
                else if (High[0] > extreme)
                {
                    extreme = High[0];
                    factor = Math.Min(factor + AccelerationStep, AccelerationMax);
                }
            }
            else
            {
                sar = Math.Max(sar, Math.Max(High[1], olderHigh));
                if (High[0] > sar)
                {
                    rising = true;
                    sar = Math.Min(extreme, Low[0]);
                    extreme = High[0];
                    factor = Acceleration;
                }
                else if (Low[0] < extreme)
                {
                    extreme = Low[0];
                    factor = Math.Min(factor + AccelerationStep, AccelerationMax);
                }
            }

            _sar[0] = sar;
            _extreme[0] = extreme;
            _factor[0] = factor;
            _direction[0] = rising ? 1 : -1;
        }
    }
}
