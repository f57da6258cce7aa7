/*
 * Tags a period as in-sample, out-of-sample or simulation; InSample is 0.
 */
namespace GalteVan.Core.Enums;

public enum DataCalcPeriodType
{
    InSample,
    OutSample,
    Simulation
}
