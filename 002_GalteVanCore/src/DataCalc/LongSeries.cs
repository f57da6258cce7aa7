/*
 * A Series of long values tied to a DataCalcContext and a CandleProperty, built either as a
 * primary series or, given an index, as an extra series.
 */
using GalteVan.Core.Enums;

namespace GalteVan.Core.DataCalc
{
    public class LongSeries : Series<long>
    {
        /// <summary>
        /// Primary form: the index stays -1 and IsExtraSeries false, and unlike the extra-series
        /// constructor it does not call Reset.
        /// </summary>
        public LongSeries(DataCalcContext dataCalcContext, CandleProperty candleProperty) : base(dataCalcContext, candleProperty, -1)
        {
            ExtraSeriesIndex = -1;
            IsExtraSeries = false;
        }

        public LongSeries(DataCalcContext dataCalcContext,
            CandleProperty candleProperty,
            int extraSeriesIndex) : base(dataCalcContext, candleProperty, -1)
        {
            ExtraSeriesIndex = extraSeriesIndex;
            IsExtraSeries = true;
            Reset();
        }

        /// <summary>
        /// Both accessors hand straight to the base indexer.
        /// </summary>
        public override long this[int key]
        {
            get
            {
                return base[key];
            }

            set
            {
                base[key] = value;
            }
        }
    }
}
