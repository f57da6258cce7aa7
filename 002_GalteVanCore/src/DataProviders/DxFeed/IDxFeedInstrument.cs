/*
 * Describes a DxFeed instrument record as plain settable properties: identifiers and descriptive
 * fields are strings, numeric fields are nullable doubles and dates are nullable DateTime values.
 */
using System;

namespace GalteVan.Core.DataProviders.DxFeed
{
    public interface IDxFeedInstrument
    {
        string Type { get; set; }

        string Symbol { get; set; }

        string Description { get; set; }

        string LocalSymbol { get; set; }

        string LocalDescription { get; set; }

        string Country { get; set; }

        string Opol { get; set; }

        string ExchangeData { get; set; }

        string Exchanges { get; set; }

        string Currency { get; set; }

        string BaseCurrency { get; set; }

        string Cfi { get; set; }

        string Isin { get; set; }

        string Sedol { get; set; }

        string Cusip { get; set; }

        /// <summary>
        /// Numeric fields from here on are double?, so an absent value stays null instead of
        /// reading as zero.
        /// </summary>
        double? Icb { get; set; }

        double? Sic { get; set; }

        double? Multiplier { get; set; }

        string Product { get; set; }

        string Underlying { get; set; }

        double? Spc { get; set; }

        string AdditionalUnderlying { get; set; }

        string Mmy { get; set; }

        /// <summary>
        /// Dates are nullable too, so a missing expiration is null rather than DateTime.MinValue.
        /// </summary>
        DateTime? Expiration { get; set; }

        DateTime? LastTrade { get; set; }

        double? Strike { get; set; }

        string ExpirationStyle { get; set; }

        string SettlementStyle { get; set; }

        /// <summary>
        /// Price increments and trading hours are held as raw text; nothing here parses them.
        /// </summary>
        string PriceIncrements { get; set; }

        string TradingHours { get; set; }

        DateTime? FirstInterestDate { get; set; }

        double? InterestRate { get; set; }

        DateTime? IssueDate { get; set; }
    }
}
