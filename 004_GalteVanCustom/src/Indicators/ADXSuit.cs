/*
 * Indicator that turns each bar's high, low and close into three output lines, DIPlus, DIMinus and
 * ADX. OnStateChanged runs twice. At SetDefaults it fixes the defaults and creates the pane. At
 * DataLoaded it creates the three output series and three hidden working series. OnBarUpdate then
 * runs once per bar. It smooths the true range and the directional moves into the working series,
 * divides them into the two DI values, and smooths their normalised gap into ADX. Every series is
 * written at index 0 for the current bar.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using GalteVan.Chart.Controls;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Wilder's directional movement suite over Period: DIPlus and DIMinus, 100 × the smoothed
    /// up and down moves over the smoothed true range, and ADX (the indicator's own value), the
    /// smoothed 100 × |DI+ − DI−| / (DI+ + DI−). Every smoothing is Wilder's. All three are always
    /// calculated; SelectedView picks the lines drawn.
    /// </summary>
    public class ADXSuit : Indicator
    {
        private const string IndicatorName = "ADX Suit";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private PaneControl _pane;
        /// <summary>
        /// Hidden working series holding the smoothed true range and the smoothed up and down
        /// moves, so each bar's value stays available to later bars.
        /// </summary>
        private Series<double> _trueRange;
        private Series<double> _plusMove;
        private Series<double> _minusMove;

        /// <summary>
        /// ADX shows only the ADX line, DI shows only the two DI lines, and All shows all three.
        /// </summary>
        public enum MyView
        {
            ADX,
            DI,
            All
        }

        /// <summary>
        /// The range attribute keeps the smoothing period at least 1; the default is 14.
        /// </summary>
        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Period", GroupName = Parameters, Order = 1)]
        public int Period { get; set; }

        [GalteVanProperty]
        [Display(Name = "View", GroupName = Parameters, Order = 2)]
        public MyView SelectedView { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> ADX { get; private set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> DIPlus { get; private set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> DIMinus { get; private set; }

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                Period = 14;
                SelectedView = MyView.All;
                // The pane is created at defaults time so that it already exists when DataLoaded
                // attaches plots to it.
                _pane = AddPane(IndicatorName);
            }
            else if (State == State.DataLoaded)
            {
                // The lines are made here, once SelectedView holds the caller's choice.
                bool showAdx = SelectedView != MyView.DI;
                bool showDi = SelectedView != MyView.ADX;
                // A hidden line gets a null plot but still gets a series, because OnBarUpdate
                // writes ADX, DIPlus and DIMinus on every bar whatever the view.
                ADX = IndicatorOutput.AddSeries(this, showAdx ? IndicatorOutput.AddPlot(this, "ADX", _pane) : null);
                DIPlus = IndicatorOutput.AddSeries(this, showDi ? IndicatorOutput.AddPlot(this, "DI+", _pane) : null);
                DIMinus = IndicatorOutput.AddSeries(this, showDi ? IndicatorOutput.AddPlot(this, "DI-", _pane) : null);
                _trueRange = IndicatorOutput.AddSeries(this);
                _plusMove = IndicatorOutput.AddSeries(this);
                _minusMove = IndicatorOutput.AddSeries(this);
            }
        }

        public override void OnBarUpdate()
        {
            double plusMove = 0;
            double minusMove = 0;
            // Moves need a previous bar, so bars 0 and 1 both use 0 for each move; from bar 2
            // onwards, index 1 is the bar before.
            if (CurrentBar > 1)
            {
                double up = High[0] - High[1];
                double down = Low[1] - Low[0];
                // Only the larger move counts, and only when it is positive. For example, high
                // 10→12 and low 8→7.5 give up 2 and down 0.5, so plusMove is 2 and minusMove is 0.
                // Equal moves, or an inside bar where both moves are negative, give 0 for both.
                plusMove = up > down && up > 0 ? up : 0;
                minusMove = down > up && down > 0 ? down : 0;
            }

            // The three smoothed values are stored first because the DI lines below read them back
            // at index 0.
            _trueRange[0] = IndicatorMath.Wilder(_trueRange, IndicatorMath.TrueRange(High, Low, Close, CurrentBar), Period, CurrentBar);
            _plusMove[0] = IndicatorMath.Wilder(_plusMove, plusMove, Period, CurrentBar);
            _minusMove[0] = IndicatorMath.Wilder(_minusMove, minusMove, Period, CurrentBar);
            // A zero smoothed range, as with flat prices, yields 0 instead of a division by zero.
            // Example: a smoothed up move of 1.2 over a smoothed range of 4 gives DI+ = 30.
            DIPlus[0] = _trueRange[0] == 0 ? 0 : 100 * _plusMove[0] / _trueRange[0];
            DIMinus[0] = _trueRange[0] == 0 ? 0 : 100 * _minusMove[0] / _trueRange[0];

            double sum = DIPlus[0] + DIMinus[0];
            // With DI+ at 30 and DI− at 10, dx = 100 × 20 / 40 = 50. When both DI values are 0, dx
            // is 0 rather than 0/0.
            double dx = sum == 0 ? 0 : 100 * Math.Abs(DIPlus[0] - DIMinus[0]) / sum;
            ADX[0] = IndicatorMath.Wilder(ADX, dx, Period, CurrentBar);
        }
    }
}
