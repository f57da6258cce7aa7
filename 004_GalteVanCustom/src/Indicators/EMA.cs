/*
 * Computes an exponential moving average of the input, one value per bar, into the plotted series
 * MA. The plot is created with the defaults, and MA is bound to it only once data is loaded, so
 * OnBarUpdate relies on that order of states.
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
    /// Exponential moving average, smoothing 2 / (Period + 1), started at the first input.
    /// </summary>
    public class EMA : Indicator
    {
        private const string IndicatorName = "EMA";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Period", GroupName = Parameters, Order = 1)]
        public int Period { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> MA { get; private set; }

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                Period = 14;
                _plot = IndicatorOutput.AddPlot(this, "EMA");
            }
            else if (State == State.DataLoaded)
            {
                MA = IndicatorOutput.AddSeries(this, _plot);
            }
        }

        public override void OnBarUpdate()
        {
            // MA itself is passed with the new input, so the average feeds on its own earlier
            // values, and CurrentBar tells the call how many bars exist.
            MA[0] = IndicatorMath.Ema(MA, Input[0], Period, CurrentBar);
        }
    }
}
