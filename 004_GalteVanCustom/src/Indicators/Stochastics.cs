/*
 * Computes the stochastic oscillator from the bars' high, low and close. K and D are drawn in a
 * pane it creates, and an undrawn Signal series is also published. Each bar first sets the hidden
 * raw %K; K then averages raw %K, and D averages K. Every step reads the value the step before
 * just stored, so their order is fixed. Defaults are made at SetDefaults and series bound at
 * DataLoaded.
 */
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
    /// Stochastics: the raw %K, 100 × (close − lowest low) / (highest high − lowest low) over
    /// PeriodK bars (50 when the range is flat), K its SMA over Smooth and D the SMA of K over
    /// PeriodD. Signal is 1 while K is below Threshold (oversold), −1 while it is above
    /// 100 − Threshold (overbought), else 0.
    /// </summary>
    public class Stochastics : Indicator
    {
        private const string IndicatorName = "Stochastics";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _dPlot;
        private Plot _kPlot;
        /// <summary>
        /// _rawK has no plot. It keeps the raw %K history that K averages over Smooth bars.
        /// </summary>
        private Series<double> _rawK;

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Period K", GroupName = Parameters, Order = 1)]
        public int PeriodK { get; set; }

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Period D", GroupName = Parameters, Order = 2)]
        public int PeriodD { get; set; }

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Smooth", GroupName = Parameters, Order = 3)]
        public int Smooth { get; set; }

        [GalteVanProperty]
        [Range(0, 50)]
        [Display(Name = "Threshold", GroupName = Parameters, Order = 4)]
        public int Threshold { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> D { get; private set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> K { get; private set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> Signal { get; private set; }

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                PeriodK = 14;
                PeriodD = 3;
                Smooth = 3;
                Threshold = 20;
                PaneControl pane = AddPane(IndicatorName);
                _dPlot = IndicatorOutput.AddPlot(this, "D", pane);
                _kPlot = IndicatorOutput.AddPlot(this, "K", pane);
            }
            else if (State == State.DataLoaded)
            {
                D = IndicatorOutput.AddSeries(this, _dPlot);
                K = IndicatorOutput.AddSeries(this, _kPlot);
                // Signal has no plot, so it is never drawn; it is public for other code to read.
                Signal = IndicatorOutput.AddSeries(this);
                _rawK = IndicatorOutput.AddSeries(this);
            }
        }

        public override void OnBarUpdate()
        {
            // Lowest low and highest high come from the bars' Low and High series, not from Input.
            double lowest = IndicatorMath.Lowest(Low, PeriodK, CurrentBar);
            double range = IndicatorMath.Highest(High, PeriodK, CurrentBar) - lowest;
            // Example: lowest low 90, highest high 110 and close 105 give 100 × 15 / 20 = 75. A
            // zero range would divide by zero, so 50 is used instead.
            _rawK[0] = range == 0 ? 50 : 100 * (Close[0] - lowest) / range;
            K[0] = IndicatorMath.Average(_rawK, Smooth, CurrentBar);
            D[0] = IndicatorMath.Average(K, PeriodD, CurrentBar);
            // With Threshold 20, K 15 gives 1, K 85 gives −1 and K 50 gives 0. At Threshold 50 the
            // two bands meet, and only K exactly 50 yields 0.
            Signal[0] = K[0] < Threshold ? 1 : K[0] > 100 - Threshold ? -1 : 0;
        }
    }
}
