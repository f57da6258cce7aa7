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
    /// Average true range. TrueRange is the bar's high − low, stretched to the previous close when
    /// the bar gaps away from it; ATRValue (the indicator's own value) is its mean until Period bars
    /// exist and then Wilder's smoothing, (previous × (Period − 1) + true range) / Period.
    /// </summary>
    public class ATR : Indicator
    {
        private const string IndicatorName = "ATR";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Period", GroupName = Parameters, Order = 1)]
        public int Period { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> ATRValue { get; private set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> TrueRange { get; private set; }

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                Period = 14;
                _plot = IndicatorOutput.AddPlot(this, "ATR", AddPane(IndicatorName));
            }
            else if (State == State.DataLoaded)
            {
                ATRValue = IndicatorOutput.AddSeries(this, _plot);
                TrueRange = IndicatorOutput.AddSeries(this);
            }
        }

        public override void OnBarUpdate()
        {
            TrueRange[0] = IndicatorMath.TrueRange(High, Low, Close, CurrentBar);
            ATRValue[0] = IndicatorMath.Wilder(ATRValue, TrueRange[0], Period, CurrentBar);
        }
    }
}
