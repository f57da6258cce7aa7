/*
 * Computes Wilder's RSI and a smoothed copy of it in a pane it creates. Each bar turns the input's
 * change into a gain and a loss, and keeps the Wilder averages of those in two hidden series. From
 * those averages it sets _rsi, which Avg then averages. The first bar has no change, so both
 * averages are seeded with zero there. All four series are created at DataLoaded.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Controls;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Wilder's relative strength index (the indicator's own value), 100 − 100 / (1 + average gain
    /// / average loss) of the input's bar-to-bar changes, both averages by Wilder's smoothing over
    /// Period; Avg is its exponential average over Smooth bars. With no change yet it is 50, with
    /// gains and no losses 100.
    /// </summary>
    public class RSI : Indicator
    {
        private const string IndicatorName = "RSI";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _rsiPlot;
        private Plot _avgPlot;
        private Series<double> _rsi;
        private Series<double> _averageGain;
        /// <summary>
        /// _averageGain and _averageLoss have no plot. They hold each average's history so the next
        /// bar can continue it.
        /// </summary>
        private Series<double> _averageLoss;

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Period", GroupName = Parameters, Order = 1)]
        public int Period { get; set; }

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Smooth", GroupName = Parameters, Order = 2)]
        public int Smooth { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> Avg { get; private set; }

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                Period = 14;
                Smooth = 3;
                PaneControl pane = AddPane(IndicatorName);
                _rsiPlot = IndicatorOutput.AddPlot(this, "RSI", pane);
                _avgPlot = IndicatorOutput.AddPlot(this, "Avg", pane);
            }
            else if (State == State.DataLoaded)
            {
                _rsi = IndicatorOutput.AddSeries(this, _rsiPlot);
                Avg = IndicatorOutput.AddSeries(this, _avgPlot);
                _averageGain = IndicatorOutput.AddSeries(this);
                _averageLoss = IndicatorOutput.AddSeries(this);
            }
        }

        public override void OnBarUpdate()
        {
            // On the first bar there is no earlier input to compare, so this branch keeps Input[1]
            // from being read.
            if (CurrentBar <= 1)
            {
                _averageGain[0] = 0;
                _averageLoss[0] = 0;
            }
            else
            {
                // Changes start on the second bar, so they count CurrentBar - 1.
                double change = Input[0] - Input[1];
                // Only the positive part of the change counts as gain, and the negative part, sign
                // flipped, as loss. A change of −3 gives gain 0 and loss 3.
                _averageGain[0] = IndicatorMath.Wilder(_averageGain, Math.Max(change, 0), Period, CurrentBar - 1);
                _averageLoss[0] = IndicatorMath.Wilder(_averageLoss, Math.Max(-change, 0), Period, CurrentBar - 1);
            }

            double gain = _averageGain[0];
            double loss = _averageLoss[0];
            // A zero loss would divide by zero, so that case is split out: 50 when nothing moved,
            // 100 when there were only gains. Example: average gain 2 and average loss 1 give 100
            // − 100 / 3 ≈ 66.67.
            _rsi[0] = loss == 0 ? (gain == 0 ? 50 : 100) : 100 - 100 / (1 + gain / loss);
            // Runs after _rsi[0] is set, because it averages that value, with Avg as its own
            // history.
            Avg[0] = IndicatorMath.Ema(Avg, _rsi[0], Smooth, CurrentBar);
        }
    }
}
