/*
 * Selects whether performance draws on strategies or on trades.
 */
namespace GalteVan.Core.Enums;

public enum PerformanceSourceType
{
    Strategies,
    Trades
}
