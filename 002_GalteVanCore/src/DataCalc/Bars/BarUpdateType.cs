/*
 * Kinds of change a bar update applies to a bar series.
 */
namespace GalteVan.Core.DataCalc.Bars
{
    public enum BarUpdateType
    {
        Add,
        UpdateLast,
        ReplaceLast,
        RemoveLast
    }
}
