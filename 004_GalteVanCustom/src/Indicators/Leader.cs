/*
 * Computes the MACD Leader into its own pane. Per bar, four hidden EMA series (two of the input,
 * and two of the input's distance from those averages) combine into the plotted _leader. Each EMA
 * reads its own series' earlier values, so each series must get exactly one value per bar. The lag
 * lines use the fast and slow values stored earlier in the same call, which fixes the order of the
 * steps.
 */
using System.ComponentModel.DataAnnotations;
using GalteVan.Chart.Classes;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// The MACD Leader: each EMA of the MACD gets back the lag it leaves, the EMA (same period) of
    /// input − EMA, so Leader = (EMA(Fast) + EMA(input − EMA(Fast), Fast)) − (EMA(Slow) +
    /// EMA(input − EMA(Slow), Slow)). It turns ahead of the MACD line.
    /// </summary>
    public class Leader : Indicator
    {
        private const string IndicatorName = "Leader";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        /// <summary>
        /// Only _leader is tied to the plot; _fast, _slow, _fastLag and _slowLag are working state
        /// carried from bar to bar.
        /// </summary>
        private Series<double> _leader;
        private Series<double> _fast;
        private Series<double> _slow;
        private Series<double> _fastLag;
        private Series<double> _slowLag;

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Fast", GroupName = Parameters, Order = 1)]
        public int Fast { get; set; }

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Slow", GroupName = Parameters, Order = 2)]
        public int Slow { get; set; }

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                Fast = 12;
                Slow = 26;
                _plot = IndicatorOutput.AddPlot(this, "Leader", AddPane(IndicatorName));
            }
            else if (State == State.DataLoaded)
            {
                _leader = IndicatorOutput.AddSeries(this, _plot);
                _fast = IndicatorOutput.AddSeries(this);
                _slow = IndicatorOutput.AddSeries(this);
                _fastLag = IndicatorOutput.AddSeries(this);
                _slowLag = IndicatorOutput.AddSeries(this);
            }
        }

        public override void OnBarUpdate()
        {
            _fast[0] = IndicatorMath.Ema(_fast, Input[0], Fast, CurrentBar);
            _slow[0] = IndicatorMath.Ema(_slow, Input[0], Slow, CurrentBar);
            // Reads _fast[0] written on the line above. Moved above that line, it would read the
            // slot before it is set for this bar.
            _fastLag[0] = IndicatorMath.Ema(_fastLag, Input[0] - _fast[0], Fast, CurrentBar);
            _slowLag[0] = IndicatorMath.Ema(_slowLag, Input[0] - _slow[0], Slow, CurrentBar);
            // Example: fast 105, fast lag 1, slow 103 and slow lag 0.5 give 106 − 103.5 = 2.5.
            _leader[0] = (_fast[0] + _fastLag[0]) - (_slow[0] + _slowLag[0]);
        }
    }
}
