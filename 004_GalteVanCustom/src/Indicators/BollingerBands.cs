/*
 * Indicator that draws three lines from its input: a moving average and two bands an equal
 * distance above and below it. The three plots are created at SetDefaults, alongside the default
 * Period of 20 and multiplier of 2. Each plot is bound to its output series at DataLoaded.
 * OnBarUpdate then fills all three series for the current bar from the input window.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using GalteVan.Chart.Classes;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Bollinger bands: the SMA of the last Period inputs (Middle, the indicator's own value) and
    /// bands StDevMultiplier population standard deviations above and below it.
    /// </summary>
    public class BollingerBands : Indicator
    {
        private const string IndicatorName = "Bollinger Bands";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        /// <summary>
        /// The plots are created once at defaults time and are only attached to output series at
        /// DataLoaded.
        /// </summary>
        private Plot _upperPlot;
        private Plot _middlePlot;
        private Plot _lowerPlot;

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Period", GroupName = Parameters, Order = 1)]
        public int Period { get; set; }

        /// <summary>
        /// The range attribute allows 0, which collapses both bands onto Middle.
        /// </summary>
        [GalteVanProperty]
        [Range(0d, double.MaxValue)]
        [Display(Name = "StdDev Multiplier", GroupName = Parameters, Order = 2)]
        public double StDevMultiplier { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> Upper { get; private set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> Middle { get; private set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> Lower { get; private set; }

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                Period = 20;
                StDevMultiplier = 2;
                _upperPlot = IndicatorOutput.AddPlot(this, "Upper");
                _middlePlot = IndicatorOutput.AddPlot(this, "Middle");
                _lowerPlot = IndicatorOutput.AddPlot(this, "Lower");
            }
            else if (State == State.DataLoaded)
            {
                Middle = IndicatorOutput.AddSeries(this, _middlePlot);
                Upper = IndicatorOutput.AddSeries(this, _upperPlot);
                Lower = IndicatorOutput.AddSeries(this, _lowerPlot);
            }
        }

        public override void OnBarUpdate()
        {
            // The same width is added above and subtracted below, so the bands are always
            // symmetric about Middle. Example: a deviation of 1.5 with multiplier 2 gives width 3,
            // so Middle 100 yields Upper 103 and Lower 97.
            double width = StDevMultiplier * IndicatorMath.Deviation(Input, Period, CurrentBar);
            Middle[0] = IndicatorMath.Average(Input, Period, CurrentBar);
            Upper[0] = Middle[0] + width;
            Lower[0] = Middle[0] - width;
        }
    }
}
