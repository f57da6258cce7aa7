/*
 * Holds gateway constants: the permission names a key may carry, the outcome states of a mutation
 * command, and the reasons an order can fail preflight checks.
 */
using GalteVan.Core.DataProviders.Enums;

namespace GalteVan.Core.DataProviders.Kucoin
{
    /// <summary>
    /// Enumerated gateway permission names used for capability display and
    /// submit guards.
    /// </summary>
    public static class KucoinGatewayPermissionNames
    {
        public const string General = "API_COMMON";
        public const string Spot = "API_SPOT";
        public const string Futures = "API_FUTURES";
    }

    /// <summary>
    /// Accepted is the zero value, so a default-initialized status reads as Accepted.
    /// </summary>
    public enum KucoinGatewayMutationStatus
    {
        Accepted,
        Rejected,
        OutcomeUnknown,
        SafetyHold,
        Conflict
    }

    /// <summary>
    /// None is zero, the default for an unset field; the other members name a failed rule.
    /// </summary>
    public enum KucoinOrderPreflightError
    {
        None,
        MissingRules,
        TradingDisabled,
        InvalidQuantity,
        MissingQuantityIncrement,
        QuantityBelowMinimum,
        QuantityAboveMaximum,
        MissingPrice,
        InvalidPrice,
        MissingPriceIncrement,
        PriceAboveMaximum,
        MissingReferencePrice,
        MinimumFundsNotMet,
        MissingMultiplier,
        InvalidLeverage,
        LeverageAboveMaximum
    }
}
