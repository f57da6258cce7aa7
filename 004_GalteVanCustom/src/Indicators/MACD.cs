/*
 * Computes the MACD line, its signal line and its histogram, all drawn in one pane the indicator
 * creates. Per bar, fast and slow EMAs of the input give the MACD, an EMA of the MACD gives Avg,
 * and the gap between those two gives Diff. Each step reads what the step before just stored.
 * Plots are made at SetDefaults and series bound to them at DataLoaded, and Avg and Diff are
 * public for other code to read.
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
    /// MACD: EMA(FastPeriod) − EMA(SlowPeriod) of the input (the indicator's own value), Avg its
    /// EMA over SmoothPeriod (the signal line) and Diff the MACD minus Avg (the histogram).
    /// </summary>
    public class MACD : Indicator
    {
        private const string IndicatorName = "MACD";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _macdPlot;
        private Plot _avgPlot;
        private Plot _diffPlot;
        private Series<double> _macd;
        /// <summary>
        /// _fast and _slow have no plot. They only carry each EMA's earlier values between bars.
        /// </summary>
        private Series<double> _fast;
        private Series<double> _slow;

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Fast", GroupName = Parameters, Order = 1)]
        public int FastPeriod { get; set; }

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Slow", GroupName = Parameters, Order = 2)]
        public int SlowPeriod { get; set; }

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Smooth", GroupName = Parameters, Order = 3)]
        public int SmoothPeriod { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> Avg { get; private set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> Diff { get; private set; }

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                FastPeriod = 12;
                SlowPeriod = 26;
                SmoothPeriod = 9;
                // One pane is created and passed to all three AddPlot calls, so the lines share
                // it.
                PaneControl pane = AddPane(IndicatorName);
                _macdPlot = IndicatorOutput.AddPlot(this, "MACD", pane);
                _avgPlot = IndicatorOutput.AddPlot(this, "Avg", pane);
                _diffPlot = IndicatorOutput.AddPlot(this, "Diff", pane);
            }
            else if (State == State.DataLoaded)
            {
                _macd = IndicatorOutput.AddSeries(this, _macdPlot);
                Avg = IndicatorOutput.AddSeries(this, _avgPlot);
                Diff = IndicatorOutput.AddSeries(this, _diffPlot);
                _fast = IndicatorOutput.AddSeries(this);
                _slow = IndicatorOutput.AddSeries(this);
            }
        }

        public override void OnBarUpdate()
        {
            _fast[0] = IndicatorMath.Ema(_fast, Input[0], FastPeriod, CurrentBar);
            _slow[0] = IndicatorMath.Ema(_slow, Input[0], SlowPeriod, CurrentBar);
            _macd[0] = _fast[0] - _slow[0];
            // Avg is passed as its own history, so the signal line smooths the MACD values bar by
            // bar over SmoothPeriod. It needs _macd[0] set first.
            Avg[0] = IndicatorMath.Ema(Avg, _macd[0], SmoothPeriod, CurrentBar);
            // Example: fast 101.0 and slow 100.0 give a MACD of 1.0, and with Avg 0.8 the
            // histogram is 0.2. Diff is positive while the MACD is above its signal.
            Diff[0] = _macd[0] - Avg[0];
        }
    }
}
