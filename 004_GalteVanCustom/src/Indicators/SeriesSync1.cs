using GalteVan.Chart.Classes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Its input's value on every bar of the main series, so an input of another series (an extra
    /// data series or an indicator on one) becomes a series bar for bar with the chart.
    /// </summary>
    public class SeriesSync1 : Indicator
    {
        private const string IndicatorName = "SeriesSync1";
        private const string IndicatorVersion = "1.0";

        private Plot _plot;
        private Series<double> _synced;

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                _plot = IndicatorOutput.AddPlot(this, "SeriesSync1");
            }
            else if (State == State.DataLoaded)
            {
                _synced = IndicatorOutput.AddSeries(this, _plot);
            }
        }

        public override void OnBarUpdate()
        {
            _synced[0] = Input[0];
        }
    }
}
