/*
 * Selects the clock an opening range's times are read in: chart, New York, UTC or local.
 */
namespace GalteVan.Custom.Indicators;

public enum OpeningRangeTimeBasis
{
    Chart,
    NewYork,
    Utc,
    Local
}
