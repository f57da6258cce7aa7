using System;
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
    /// The angle, in degrees, of the line from the input LookBackBars bars ago to the input now,
    /// with one bar across and one tick up as equal steps: a rise of one tick a bar is 45°. Signal is
    /// 1 when the line rises at EntryAngle or steeper, −1 when it falls that steeply, else 0.
    /// </summary>
    public class LineAngle : Indicator
    {
        private const string IndicatorName = "Line Angle";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _angle;

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Look Back Bars", GroupName = Parameters, Order = 1)]
        public int LookBackBars { get; set; }

        [GalteVanProperty]
        [Range(0, 90)]
        [Display(Name = "Entry Angle", GroupName = Parameters, Order = 2)]
        public int EntryAngle { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> Signal { get; private set; }

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                LookBackBars = 10;
                EntryAngle = 30;
                _plot = IndicatorOutput.AddPlot(this, "Angle", AddPane(IndicatorName));
            }
            else if (State == State.DataLoaded)
            {
                _angle = IndicatorOutput.AddSeries(this, _plot);
                Signal = IndicatorOutput.AddSeries(this);
            }
        }

        public override void OnBarUpdate()
        {
            // Until LookBackBars bars lie behind, the line starts at the first bar.
            int bars = Math.Min(LookBackBars, CurrentBar - 1);
            double tick = TickSize > 0 ? TickSize : 1;
            double angle = bars < 1 ? 0 : Math.Atan((Input[0] - Input[bars]) / tick / bars) * 180 / Math.PI;
            _angle[0] = angle;
            Signal[0] = angle != 0 && Math.Abs(angle) >= EntryAngle ? Math.Sign(angle) : 0;
        }
    }
}
