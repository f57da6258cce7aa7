using System.ComponentModel.DataAnnotations;
using GalteVan.Chart.Classes;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// The volatility switch: the bar's return, (input − previous input) / their mean, gives a
    /// historical volatility, the standard deviation of the last LookBack returns; the switch is
    /// the share of the last LookBack volatilities that are at or below the current one, from near
    /// 0 (calm, mean-reverting) to 1 (volatile, trending).
    /// </summary>
    public class VolatillitySwitch : Indicator
    {
        private const string IndicatorName = "Volatility Switch";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;
        private Series<double> _switch;
        private Series<double> _return;
        private Series<double> _volatility;

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Look Back", GroupName = Parameters, Order = 1)]
        public int LookBack { get; set; }

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                LookBack = 21;
                _plot = IndicatorOutput.AddPlot(this, "Switch", AddPane(IndicatorName));
            }
            else if (State == State.DataLoaded)
            {
                _switch = IndicatorOutput.AddSeries(this, _plot);
                _return = IndicatorOutput.AddSeries(this);
                _volatility = IndicatorOutput.AddSeries(this);
            }
        }

        public override void OnBarUpdate()
        {
            double mean = CurrentBar > 1 ? (Input[0] + Input[1]) / 2 : 0;
            _return[0] = mean == 0 ? 0 : (Input[0] - Input[1]) / mean;
            _volatility[0] = IndicatorMath.Deviation(_return, LookBack, CurrentBar);

            int count = IndicatorMath.Window(LookBack, CurrentBar);
            int atOrBelow = 0;
            for (int i = 0; i < count; i++)
            {
                if (_volatility[i] <= _volatility[0])
                    atOrBelow++;
            }

            _switch[0] = (double)atOrBelow / count;
        }
    }
}
