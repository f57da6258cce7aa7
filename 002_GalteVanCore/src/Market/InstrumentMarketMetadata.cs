/*
 * Builds an immutable snapshot of trading rules for one instrument from its fields and the
 * key/value metadata in its ProviderData. The rules are tick size, lot step, multiplier, leverage,
 * margin rates and fee rates. Resolve layers its sources in a fixed order: raw fields and
 * metadata, then the CME spec table, then Kucoin futures rules, then symbol inference and
 * defaults, with later sources overriding earlier ones. ExchangeFeeSchedule and
 * HistoricalMarginPolicy call Resolve, and NormalizeQuantity uses it to snap an order quantity to
 * the venue's step.
 */
using System.Globalization;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Model.Model;

namespace GalteVan.Core.Market;

/// <summary>
/// Init-only values; a fresh instance leaves multiplier and leverage at 1 and every rate and step
/// at 0, which the callers read as not known.
/// </summary>
public sealed class InstrumentMarketMetadata
{
    public Instrument? Instrument { get; init; }
    public string ProviderName { get; init; } = string.Empty;
    public string DisplaySymbol { get; init; } = string.Empty;
    public string ProviderSymbol { get; init; } = string.Empty;
    public string BaseAsset { get; init; } = string.Empty;
    public string QuoteAsset { get; init; } = string.Empty;
    public double TickSize { get; init; }
    public double QuantityStep { get; init; }
    public double ContractMultiplier { get; init; } = 1d;
    public int MaxLeverage { get; init; } = 1;
    public double InitialMarginRate { get; init; }
    public double MaintenanceMarginRate { get; init; }
    public double MakerFeeRate { get; init; }
    public double TakerFeeRate { get; init; }
    public string FeeRateSource { get; init; } = string.Empty;
    public bool IsKucoinFutures { get; init; }
    public bool IsHyperliquid { get; init; }
    public bool IsCryptoDerivative { get; init; }
    public double MinimumOrderQuantity { get; init; }
}

public static class InstrumentMarketMetadataResolver
{
    public static InstrumentMarketMetadata Resolve(
        Instrument? instrument,
        IConnection? connection = null)
    {
        var metadata = InstrumentMetadataReader.Read(null, instrument?.ProviderData);
        // For a passed connection the type name is always taken first, whereas for the
        // instrument's own connection Name is tried before the type name.
        var providerName = connection?.GetType().Name
                          ?? connection?.Name
                          ?? instrument?.Connection?.Name
                          ?? instrument?.Connection?.GetType().Name
                          ?? string.Empty;

        // The display symbol prefers Symbol while the provider symbol prefers DpId, so the two can
        // differ for one instrument.
        var displaySymbol = instrument?.Symbol ?? instrument?.LocalSymbol ?? instrument?.DpId ?? string.Empty;
        var providerSymbol = instrument?.DpId ?? instrument?.LocalSymbol ?? instrument?.Symbol ?? string.Empty;
        var exchanges = instrument?.Exchanges ?? string.Empty;
        var instrumentType = instrument?.Type ?? string.Empty;
        // Both parts must hold: a Kucoin hint in the provider name, ProviderData or a USDTM/USDCM
        // symbol suffix, and a futures hint in Type or Exchanges.
        var isKucoinFutures = (providerName.IndexOf("Kucoin", StringComparison.OrdinalIgnoreCase) >= 0
                              || instrument?.ProviderData?.IndexOf("KucoinInstrument", StringComparison.OrdinalIgnoreCase) >= 0
                              || providerSymbol.EndsWith("USDTM", StringComparison.OrdinalIgnoreCase)
                              || providerSymbol.EndsWith("USDCM", StringComparison.OrdinalIgnoreCase))
                              && (instrumentType.IndexOf("FUTURE", StringComparison.OrdinalIgnoreCase) >= 0
                              || exchanges.IndexOf("FUTURE", StringComparison.OrdinalIgnoreCase) >= 0
                              || exchanges.IndexOf("PERPETUAL", StringComparison.OrdinalIgnoreCase) >= 0);

        // Hyperliquid maker/taker values are not consistently surfaced through every instrument
        // metadata payload. Keep these conservative defaults instead of assuming taker-only fees.
        var isHyperliquid = providerName.IndexOf("Hyperliquid", StringComparison.OrdinalIgnoreCase) >= 0
                            || instrument?.ProviderData?.IndexOf("HyperliquidInstrument", StringComparison.OrdinalIgnoreCase) >= 0;

        // ParseDouble takes the first positive number found, so PriceIncrements wins over a
        // metadata TickSize.
        var tickSize = ParseDouble(instrument?.PriceIncrements, InstrumentMetadataReader.GetFirst(metadata, "TickSize", "tickSize"));
        var quantityStep = ParseDouble(InstrumentMetadataReader.GetFirst(metadata, "LotSize", "lotSize", "BaseIncrement", "baseIncrement"));
        var multiplier = ParseDouble(instrument?.Multiplier?.ToString(CultureInfo.InvariantCulture), InstrumentMetadataReader.GetFirst(metadata, "Multiplier", "multiplier"));

        // A matching CME spec overrides both tick size and multiplier from the fields above.
        if (FuturesContractSpecs.TryResolve(instrument, out var futuresSpec) && futuresSpec is not null)
        {
            if (futuresSpec.TickSize > 0d)
                tickSize = futuresSpec.TickSize;

            if (futuresSpec.PointValue > 0d)
                multiplier = futuresSpec.PointValue;
        }

        // Kucoin contract rules override lot size and multiplier, last among the explicit sources.
        if (isKucoinFutures && KucoinInstrumentCatalog.TryCreateRules(instrument, out var rules))
        {
            if (rules is KucoinFuturesInstrumentRules futuresRules)
            {
                if (futuresRules.LotSize > 0m) quantityStep = (double)futuresRules.LotSize;
                if (futuresRules.Multiplier > 0m) multiplier = (double)futuresRules.Multiplier;
            }
        }

        // Kucoin futures skip inference and the default of 1, so their multiplier can stay 0 when
        // no rule supplies one.
        if (multiplier <= 0d && !isKucoinFutures)
            multiplier = InferMultiplier(displaySymbol, providerSymbol);

        if (multiplier <= 0d && !isKucoinFutures)
            multiplier = 1d;

        // Clamped to at least 1 and truncated, so "12.5" gives 12 and a missing value gives 1.
        var maxLeverage = (int)Math.Max(1d, ParseDouble(InstrumentMetadataReader.GetFirst(metadata, "MaxLeverage", "maxLeverage")));
        // InitialMargin is shared with HistoricalMarginPolicy, which treats values above 1 as
        // dollar amounts. Here it is read as a rate only when it is at most 1.
        var initialMarginRate = ParseDouble(InstrumentMetadataReader.GetFirst(metadata, "InitialMarginRate", "initialMarginRate"));
        if (initialMarginRate <= 0d)
        {
            var initialMargin = ParseDouble(InstrumentMetadataReader.GetFirst(metadata, "InitialMargin", "initialMargin"));
            // Example: InitialMargin 0.05 becomes a 5% rate, while 2500 counts as a dollar amount
            // and leaves the rate at 0.
            initialMarginRate = initialMargin <= 1d ? initialMargin : 0d;
        }
        var maintenanceMarginRate = ParseDouble(InstrumentMetadataReader.GetFirst(metadata, "MaintenanceMarginRate", "maintenanceMarginRate", "MaintenanceMargin", "maintainMargin"));
        var makerFeeRate = ParseDouble(InstrumentMetadataReader.GetFirst(metadata, "MakerFeeRate", "makerFeeRate", "MakerFee", "makerFee"));
        var takerFeeRate = ParseDouble(InstrumentMetadataReader.GetFirst(metadata, "TakerFeeRate", "takerFeeRate", "TakerFee", "takerFee"));
        var feeSource = InstrumentMetadataReader.GetFirst(metadata, "FeeRateSource", "feeRateSource");

        // Only the missing side is filled, so a published maker rate is kept while a missing taker
        // rate takes the default.
        if ((makerFeeRate <= 0d || takerFeeRate <= 0d) && isHyperliquid)
        {
            makerFeeRate = makerFeeRate > 0d ? makerFeeRate : ExchangeFeeSchedule.HyperliquidMakerRate;
            takerFeeRate = takerFeeRate > 0d ? takerFeeRate : ExchangeFeeSchedule.HyperliquidTakerRate;
        }

        // The lot step doubles as the minimum order quantity; with no step the minimum is 0.
        var minimumOrderQuantity = quantityStep > 0d ? quantityStep : 0d;
        return new InstrumentMarketMetadata
        {
            Instrument = instrument,
            ProviderName = providerName,
            DisplaySymbol = displaySymbol,
            ProviderSymbol = providerSymbol,
            BaseAsset = InstrumentMetadataReader.GetFirst(metadata, "BaseAsset", "baseAsset", "BaseCurrency", "baseCurrency"),
            QuoteAsset = InstrumentMetadataReader.GetFirst(metadata, "QuoteAsset", "quoteAsset", "QuoteCurrency", "quoteCurrency", "Settle", "settle"),
            TickSize = tickSize,
            QuantityStep = quantityStep,
            ContractMultiplier = multiplier,
            MaxLeverage = maxLeverage,
            InitialMarginRate = initialMarginRate,
            MaintenanceMarginRate = maintenanceMarginRate,
            MakerFeeRate = makerFeeRate,
            TakerFeeRate = takerFeeRate,
            FeeRateSource = feeSource,
            IsKucoinFutures = isKucoinFutures,
            IsHyperliquid = isHyperliquid,
            IsCryptoDerivative = isKucoinFutures || isHyperliquid,
            MinimumOrderQuantity = minimumOrderQuantity
        };
    }

    public static double NormalizeQuantity(double quantity, Instrument? instrument, IConnection? connection = null)
    {
        // Zero or negative requests normalize to 0 on every venue.
        if (quantity <= 0d)
            return 0d;

        var meta = Resolve(instrument, connection);
        if (meta.IsKucoinFutures)
        {
            // Kucoin futures always round down, and a missing step yields 0, so no order is sized
            // without one.
            var step = meta.QuantityStep;
            if (step <= 0d) return 0d;
            // The 1e-8 nudge keeps floating error from losing a whole lot: 0.3 / 0.1 is
            // 2.9999999999999996, which floors to 3 only after the nudge.
            var units = Math.Floor((quantity / step) + 0.00000001d);
            // Rounding to the step's decimal count removes tails such as 0.30000000000000004.
            return Math.Round(units * step, CountDecimals(step), MidpointRounding.AwayFromZero);
        }

        var normalizedStep = meta.QuantityStep;
        // Without a known step the quantity passes through unchanged.
        if (normalizedStep <= 0d) return quantity;
        // Other venues round to the nearest step, so 0.15 with step 0.1 becomes 0.2. The same 1e-8
        // term keeps such a midpoint from rounding down: 0.15 / 0.1 gives 1.4999999999999998.
        var rounded = Math.Round((quantity / normalizedStep) + 0.00000001d, 0, MidpointRounding.AwayFromZero) * normalizedStep;
        var decimals = CountDecimals(normalizedStep);
        return Math.Round(rounded, decimals, MidpointRounding.AwayFromZero);
    }

    private static double ParseDouble(params string?[] candidates)
    {
        // Candidates are tried in order and, within each, tokens in order; zero, negative, NaN and
        // infinite values are skipped. Example: ("0, 0.5", "0.1") gives 0.5.
        if (candidates is null)
            return 0d;

        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            var tokens = candidate.Split(new[] { ',', ';', '|', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var token in tokens)
            {
                if (double.TryParse(token, NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
                    && double.IsFinite(value)
                    && value > 0d)
                {
                    return value;
                }
            }
        }

        return 0d;
    }

    private static double InferMultiplier(string displaySymbol, string providerSymbol)
    {
        // Only XBT or BTC symbols ending in USDTM or USDCM get 0.001; any other symbol yields 0
        // and then the default of 1.
        var source = !string.IsNullOrWhiteSpace(providerSymbol) ? providerSymbol : displaySymbol;
        if (string.IsNullOrWhiteSpace(source))
            return 0d;

        if (source.StartsWith("XBT", StringComparison.OrdinalIgnoreCase) || source.StartsWith("BTC", StringComparison.OrdinalIgnoreCase))
        {
            if (source.EndsWith("USDTM", StringComparison.OrdinalIgnoreCase) || source.EndsWith("USDCM", StringComparison.OrdinalIgnoreCase))
                return 0.001d;
        }

        return 0d;
    }

    private static int CountDecimals(double value)
    {
        // This custom format never uses exponent notation, so the digits after the point give the
        // decimal count: 0.0005 gives 4 and 1 gives 0.
        var text = value.ToString("0.################", CultureInfo.InvariantCulture);
        var index = text.IndexOf('.');
        return index >= 0 ? text.Length - index - 1 : 0;
    }
}
