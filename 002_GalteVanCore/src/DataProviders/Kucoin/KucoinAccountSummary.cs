/*
 * Holds one account's identifiers, currency, total and available balance and optional realized and
 * unrealized amounts, all settable only during initialization.
 */
namespace GalteVan.Core.DataProviders.Kucoin
{
    public sealed class KucoinAccountSummary
    {
        public string AccountId { get; init; } = null!;
        public string AccountType { get; init; } = null!;
        public string Currency { get; init; } = null!;
        public double Balance { get; init; }
        public double AvailableBalance { get; init; }
        public double? Realized { get; init; }
        public double? Unrealized { get; init; }
    }
}
