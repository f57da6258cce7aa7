/*
 * Selects an analytic scope: all, long side only or short side only.
 */
namespace GalteVan.Core.Enums;

public enum AnalyticSection
{
    All,
    Long,
    Short
}
