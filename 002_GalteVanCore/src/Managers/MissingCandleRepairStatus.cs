/*
 * Outcome of a missing-candle repair; NotRequested is the default 0.
 */
namespace GalteVan.Core.Managers;

public enum MissingCandleRepairStatus
{
    NotRequested,
    Complete,
    ProviderUnavailable,
    ProviderFailure,
    BudgetExhausted,
    UnsupportedRequest,
}
