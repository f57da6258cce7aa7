/*
 * Copies each bar's volume unchanged into an output series shown in its own pane; the plot is made
 * at SetDefaults and the series is bound to it at DataLoaded.
 */
using GalteVan.Chart.Classes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// The bars' volume as a series, drawn in its own pane.
    /// </summary>
    public class VolumeInd : Indicator
    {
        private const string IndicatorName = "Volume";
        private const string IndicatorVersion = "1.0";

        private Plot _plot;
        private Series<double> _volume;

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                _plot = IndicatorOutput.AddPlot(this, "Volume", AddPane(IndicatorName));
            }
            else if (State == State.DataLoaded)
            {
                _volume = IndicatorOutput.AddSeries(this, _plot);
            }
        }

        public override void OnBarUpdate()
        {
            // Index 0 is the bar being updated, so each call writes exactly one value and derives
            // nothing.
            _volume[0] = Volume[0];
        }
    }
}
