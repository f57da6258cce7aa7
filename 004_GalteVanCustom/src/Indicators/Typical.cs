/*
 * Plots each bar's typical price on the price chart from its High, Low and Close. It has no
 * parameters.
 */
using GalteVan.Chart.Classes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// The bars' typical price, (high + low + close) / 3.
    /// </summary>
    public class Typical : Indicator
    {
        private const string IndicatorName = "Typical";
        private const string IndicatorVersion = "1.0";

        private Plot _plot;
        private Series<double> _typical;

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                _plot = IndicatorOutput.AddPlot(this, "Typical");
            }
            else if (State == State.DataLoaded)
            {
                _typical = IndicatorOutput.AddSeries(this, _plot);
            }
        }

        public override void OnBarUpdate()
        {
            // Reads only the current bar, so no window or history is kept. Example: high 12, low 8
            // and close 10 give 10.
            _typical[0] = (High[0] + Low[0] + Close[0]) / 3.0;
        }
    }
}
