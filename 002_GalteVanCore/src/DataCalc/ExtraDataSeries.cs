using System.Collections.ObjectModel;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataCalc
{
    /// <summary>
    /// One extra series of a context (index 1 and up for scripts): its parameters, its bars and
    /// where the alignment with the main series last stopped (LastIndex, -1 before the first).
    /// </summary>
    public sealed class ExtraDataSeries
    {
        public ExtraDataSeries(DataSeriesParams dataSeriesParams)
        {
            DataSeriesParams = dataSeriesParams;
            Processor = new BarTypeProcessor(dataSeriesParams);
        }

        public DataSeriesParams DataSeriesParams { get; }

        public DataSeriesType DataSeriesType => DataSeriesParams.DataSeriesType;

        public ObservableCollection<ICandle> Candles { get; internal set; } = new ObservableCollection<ICandle>();

        public int LastIndex { get; set; } = -1;

        internal BarTypeProcessor Processor { get; }
    }
}
