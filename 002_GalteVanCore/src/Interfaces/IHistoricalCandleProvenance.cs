/*
 * Lets a candle carry a settable origin and settable quality flags.
 */
using GalteVan.Chart.Interfaces;

namespace GalteVan.Core.Interfaces;

public interface IHistoricalCandleProvenance
{
    CandleOrigin Origin { get; set; }
    CandleQualityFlags QualityFlags { get; set; }
}
