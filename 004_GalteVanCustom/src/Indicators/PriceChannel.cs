/*
 * Draws a channel on the price chart. Per bar, the highest and lowest prices of the last Period
 * bars set Upper and Lower, and Middle is their midpoint. MyDataType switches the source between
 * the bars' own High and Low series and the single input series. Three plots are made with the
 * defaults, and three public series are bound to them when data loads.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Price (Donchian) channel over the last Period bars: Upper the highest and Lower the lowest
    /// price, Middle (the indicator's own value) half-way between. MyDataType picks the prices: the
    /// bars' highs and lows, or the input alone.
    /// </summary>
    public class PriceChannel : Indicator
    {
        private const string IndicatorName = "Price Channel";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _upperPlot;
        private Plot _middlePlot;
        private Plot _lowerPlot;

        /// <summary>
        /// HighLow reads the High series for the top and the Low series for the bottom. Input reads
        /// the input series for both edges, so the channel then spans the input's own extremes.
        /// </summary>
        public enum DataType
        {
            HighLow,
            Input
        }

        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Period", GroupName = Parameters, Order = 1)]
        public int Period { get; set; }

        [GalteVanProperty]
        [Display(Name = "Data Type", GroupName = Parameters, Order = 2)]
        public DataType MyDataType { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> Upper { get; private set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> Middle { get; private set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> Lower { get; private set; }

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                Period = 14;
                MyDataType = DataType.HighLow;
                _upperPlot = IndicatorOutput.AddPlot(this, "Upper");
                _middlePlot = IndicatorOutput.AddPlot(this, "Middle");
                _lowerPlot = IndicatorOutput.AddPlot(this, "Lower");
            }
            else if (State == State.DataLoaded)
            {
                Middle = IndicatorOutput.AddSeries(this, _middlePlot);
                Upper = IndicatorOutput.AddSeries(this, _upperPlot);
                Lower = IndicatorOutput.AddSeries(this, _lowerPlot);
            }
        }

        public override void OnBarUpdate()
        {
            // The source is chosen afresh on every bar, so MyDataType is read at each update.
            ISeries<double> highs = MyDataType == DataType.HighLow ? High : Input;
            ISeries<double> lows = MyDataType == DataType.HighLow ? Low : Input;
            // Upper and Lower must both be set before Middle, which reads them.
            Upper[0] = IndicatorMath.Highest(highs, Period, CurrentBar);
            Lower[0] = IndicatorMath.Lowest(lows, Period, CurrentBar);
            // Example: Upper 120 and Lower 100 give Middle 110.
            Middle[0] = (Upper[0] + Lower[0]) / 2.0;
        }
    }
}
