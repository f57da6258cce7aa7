/*
 * Returns recent indicator analysis events, capped at a caller-given count.
 */
namespace GalteVan.Core.Interfaces;

public interface IIndicatorAnalysisProvider
{
    IReadOnlyList<IndicatorAnalysisEvent> GetRecentAnalysisEvents(int maxCount);
}
