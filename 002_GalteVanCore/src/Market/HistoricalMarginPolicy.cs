/*
 * Decides whether an instrument is a conventional exchange-traded future and, for such
 * instruments, resolves per-contract initial and maintenance margin. Both margin resolvers first
 * run IsStandardExchangeFuture. They then prefer dollar amounts read from the instrument's
 * ProviderData metadata, and finally fall back to a manual figure from the caller. Maintenance
 * margin falls back to the whole initial-margin chain, and CalculateFuturesMargin scales the
 * chosen amount by contract count.
 */
using GalteVan.Core.DataProviders.Common;
using GalteVan.Model.Model;
using System.Globalization;

namespace GalteVan.Core.Market;

internal static class HistoricalMarginPolicy
{
    /// <summary>
    /// Matched as substrings anywhere in the combined symbol and provider text, so short markers
    /// such as PERP or SWAP also hit longer words.
    /// </summary>
    private static readonly string[] CryptoDerivativeMarkers = ["BINANCE", "BYBIT", "HYPERLIQUID", "KUCOIN", "OKX", "PERPETUAL", "PERP", "SWAP"];

    internal static bool IsStandardExchangeFuture(Instrument? instrument)
    {
        if (instrument is null)
            return false;

        var metadata = InstrumentMetadataReader.Read(null, instrument.ProviderData);
        var marketMetadata = InstrumentMarketMetadataResolver.Resolve(instrument);
        // string.Join treats null entries as empty, so missing fields only add spaces.
        var normalizedType = string.Join(" ", [instrument.Type, InstrumentMetadataReader.GetFirst(metadata, "Type", "ProductType", "InstrumentType", "SecurityType", "Market")]);
        var source = string.Join(" ",
        [
            instrument.Symbol,
            instrument.LocalSymbol,
            instrument.DpId,
            instrument.Exchanges,
            instrument.ProviderData,
            InstrumentMetadataReader.GetFirst(metadata, "Provider", "Exchange", "Market", "QuoteAsset", "quoteCurrency", "settleCurrency")
        ]);

        // Crypto derivatives are excluded before the symbol checks, even when their symbol looks
        // like a table root.
        if (marketMetadata.IsCryptoDerivative)
            return false;

        foreach (var marker in CryptoDerivativeMarkers)
        {
            if (ContainsIgnoreCase(source, marker))
                return false;
        }

        // Example: Symbol "ESZ4" with no crypto marker passes through the spec table; an unknown
        // symbol passes only if its type text contains FUTURE.
        return FuturesContractSpecs.TryResolve(instrument, out _) || ContainsIgnoreCase(normalizedType, "FUTURE");
    }

    internal static bool TryResolveInitialMarginPerContract(
        Instrument? instrument,
        double manualMarginPerContract,
        out double marginPerContract,
        out bool usedProviderMargin)
    {
        marginPerContract = 0d;
        // usedProviderMargin stays false unless a metadata value is chosen, which tells callers
        // the manual figure was used.
        usedProviderMargin = false;
        if (!IsStandardExchangeFuture(instrument))
            return false;

        if (TryReadPositiveInstrumentValue(
                instrument,
                out marginPerContract,
                "InitialMarginPerContract",
                "initialMarginPerContract",
                "InitialMarginAmount",
                "initialMarginAmount",
                "InitialMarginRequirement",
                "initialMarginRequirement"))
        {
            usedProviderMargin = true;
            return true;
        }

        // An absolute dollar InitialMargin from the provider is preferred; dimensionless
        // rates (values up to 1) are ignored here.
        if (TryReadPositiveInstrumentValue(
                instrument,
                out marginPerContract,
                "InitialMargin",
                "initialMargin")
            && marginPerContract > 1d)
        {
            usedProviderMargin = true;
            return true;
        }

        // A NaN, infinite or non-positive manual value means no margin can be resolved.
        if (!double.IsFinite(manualMarginPerContract) || manualMarginPerContract <= 0d)
            return false;

        marginPerContract = manualMarginPerContract;
        return true;
    }

    internal static bool TryResolveMaintenanceMarginPerContract(
        Instrument? instrument,
        double manualInitialMarginPerContract,
        out double marginPerContract)
    {
        marginPerContract = 0d;
        if (!IsStandardExchangeFuture(instrument))
            return false;

        if (TryReadPositiveInstrumentValue(
                instrument,
                out marginPerContract,
                "MaintenanceMarginPerContract",
                "maintenanceMarginPerContract",
                "MaintenanceMarginAmount",
                "maintenanceMarginAmount",
                "MaintenanceMarginRequirement",
                "maintenanceMarginRequirement"))
        {
            return true;
        }

        if (TryReadPositiveInstrumentValue(instrument, out marginPerContract, "MaintenanceMargin", "maintenanceMargin") && marginPerContract > 1d)
            return true;

        // With no maintenance value in metadata, the initial margin, from metadata or the manual
        // figure, stands in for it.
        return TryResolveInitialMarginPerContract(instrument, manualInitialMarginPerContract, out marginPerContract, out _);
    }

    internal static double CalculateFuturesMargin(double quantity, double marginPerContract)
    {
        // Any non-finite or non-positive input yields zero. Example: 3 contracts at 1500 give
        // 4500.
        if (!double.IsFinite(quantity) || !double.IsFinite(marginPerContract) || quantity <= 0d || marginPerContract <= 0d)
            return 0d;

        return quantity * marginPerContract;
    }

    private static bool TryReadPositiveInstrumentValue(Instrument? instrument, out double value, params string[] names)
    {
        value = 0d;
        // Metadata is parsed from ProviderData afresh on every call, and the key names go to
        // GetFirst as given.
        var metadata = InstrumentMetadataReader.Read(null, instrument?.ProviderData);
        return double.TryParse(InstrumentMetadataReader.GetFirst(metadata, names), NumberStyles.Any, CultureInfo.InvariantCulture, out value)
            && double.IsFinite(value)
            && value > 0d;
    }

    private static bool ContainsIgnoreCase(string? value, string part)
        => !string.IsNullOrWhiteSpace(value) && value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
}
