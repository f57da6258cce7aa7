/*
 * Estimates the fee of an order for an instrument on a connection. EstimateOrderFee first tries a
 * fixed per-contract commission. That applies only when the connection text names Rithmic or
 * Bulenox and the instrument's futures root is in the rate table. Otherwise it charges a rate on
 * notional value. The rate comes from ResolveFeeRate, which reads maker or taker rates from
 * InstrumentMarketMetadataResolver and falls back to the Hyperliquid constants when the connection
 * text names Hyperliquid. Each IConnection overload reduces the connection to its runtime type
 * name and forwards to the string overload.
 */
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Model.Model;

namespace GalteVan.Core.Market;

public static class ExchangeFeeSchedule
{
    /// <summary>
    /// Default Hyperliquid rates as fractions of notional; InstrumentMarketMetadataResolver also
    /// uses them to fill a missing maker or taker value.
    /// </summary>
    public const double HyperliquidMakerRate = 0.00015d;
    public const double HyperliquidTakerRate = 0.00045d;

    /// <summary>
    /// GetType().Name is never null, so a non-null connection is always matched by its runtime type
    /// name and its Name is never consulted; a null connection passes null.
    /// </summary>
    public static double ResolveFeeRate(Instrument? instrument, IConnection? connection, OrderType orderType)
        => ResolveFeeRate(instrument, connection?.GetType().Name ?? connection?.Name, orderType);

    public static double ResolveFeeRate(Instrument? instrument, string? connectionNameOrType, OrderType orderType)
    {
        // Only Limit orders are priced as maker; every other order type takes the taker rate.
        var isLimitOrder = orderType == OrderType.Limit;
        // Resolved without a connection, so metadata.ProviderName comes from the instrument's own
        // connection.
        var metadata = InstrumentMarketMetadataResolver.Resolve(instrument);
        if (metadata is null)
            return 0d;

        if (isLimitOrder && metadata.MakerFeeRate > 0d)
            return metadata.MakerFeeRate;

        if (!isLimitOrder && metadata.TakerFeeRate > 0d)
            return metadata.TakerFeeRate;

        // An explicit connection string wins over the provider name taken from the instrument.
        var connectionSource = connectionNameOrType ?? metadata.ProviderName ?? string.Empty;

        // Hyperliquid publishes maker/taker rates that are not fully surfaced through every
        // instrument metadata payload. Keep perpetuals conservative instead of charging both
        // entry and exit as taker fees.
        if (connectionSource.Contains("Hyperliquid", StringComparison.OrdinalIgnoreCase))
            return isLimitOrder ? HyperliquidMakerRate : HyperliquidTakerRate;

        // Returns the metadata rate as it stands, which is zero when the payload carries no
        // positive rate for this side.
        return isLimitOrder ? metadata.MakerFeeRate : metadata.TakerFeeRate;
    }

    /// <summary>
    /// Rithmic/Bulenox futures are priced as a fixed commission per contract, not by notional.
    /// Returns false for other providers so callers keep their exchange-specific fee schedule.
    /// </summary>
    public static bool TryResolveFixedFeePerContract(Instrument? instrument, IConnection? connection, out double feePerContract)
        => TryResolveFixedFeePerContract(instrument, connection?.GetType().Name ?? connection?.Name, out feePerContract);

    public static bool TryResolveFixedFeePerContract(Instrument? instrument, string? connectionNameOrType, out double feePerContract)
    {
        // Cleared first so the early false returns report a zero fee; TryGetValue also leaves it
        // zero when the root has no table entry.
        feePerContract = 0d;
        if (instrument is null || !IsRithmicOrBulenox(connectionNameOrType))
            return false;

        // Roots known to FuturesContractSpecs but absent from the table below, such as NKD, still
        // end in false.
        if (!FuturesContractSpecs.TryResolveRoot(instrument, out var root))
            return false;

        return BulenoxAllInFuturesRates.TryGetValue(root, out feePerContract) && feePerContract > 0d;
    }

    public static double EstimateOrderFee(
        Instrument? instrument,
        IConnection? connection,
        OrderType orderType,
        double quantity,
        double price,
        double multiplier)
        => EstimateOrderFee(instrument, connection?.GetType().Name ?? connection?.Name, orderType, quantity, price, multiplier);

    public static double EstimateOrderFee(
        Instrument? instrument,
        string? connectionNameOrType,
        OrderType orderType,
        double quantity,
        double price,
        double multiplier)
    {
        // The sign is dropped so buys and sells cost the same, and a zero quantity costs nothing.
        var absoluteQuantity = Math.Abs(quantity);
        if (absoluteQuantity <= 0d)
            return 0d;

        // Example: 3 ES contracts on a Rithmic connection cost 3 × 2.09 = 6.27, whatever the
        // price.
        if (TryResolveFixedFeePerContract(instrument, connectionNameOrType, out var fixedFeePerContract))
            return absoluteQuantity * fixedFeePerContract;

        var absolutePrice = Math.Max(0d, price);
        // A non-positive multiplier falls back to the contract point value, or 1 for an unknown
        // root. Example: quantity -2, price 5000, multiplier 0 on ES gives notional 2 × 5000 × 50
        // = 500000.
        var resolvedMultiplier = multiplier > 0d
            ? multiplier
            : FuturesContractSpecs.ResolvePointValue(instrument, 1d);

        var notional = absoluteQuantity * absolutePrice * resolvedMultiplier;
        // Written as a negated comparison so a NaN notional also returns zero.
        if (!(notional > 0d))
            return 0d;

        // Negative rates are clamped to zero, so the estimate is never a rebate.
        var feeRate = Math.Max(0d, ResolveFeeRate(instrument, connectionNameOrType, orderType));
        return notional * feeRate;
    }

    private static bool IsRithmicOrBulenox(string? connectionNameOrType)
    {
        // Null connection text matches neither name.
        var value = connectionNameOrType ?? string.Empty;
        return value.Contains("Rithmic", StringComparison.OrdinalIgnoreCase)
            || value.Contains("Bulenox", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Bulenox All-In futures roundtrip exchange/clearing/NFA fees per contract.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> BulenoxAllInFuturesRates = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
    {
        ["EMD"] = 2.09d,
        ["ES"] = 2.09d,
        ["RTY"] = 2.09d,
        ["NQ"] = 2.09d,
        ["MES"] = 0.61d,
        ["MNQ"] = 0.61d,
        ["M2K"] = 0.61d,
        ["MBT"] = 2.76d,
        ["MET"] = 0.46d,
        ["6A"] = 2.36d,
        ["M6A"] = 0.50d,
        ["6B"] = 2.36d,
        ["M6B"] = 0.50d,
        ["6C"] = 2.36d,
        ["6E"] = 2.36d,
        ["M6E"] = 0.50d,
        ["6J"] = 2.36d,
        ["6M"] = 2.36d,
        ["6N"] = 2.36d,
        ["6S"] = 2.36d,
        ["GF"] = 2.86d,
        ["HE"] = 2.86d,
        ["LE"] = 2.86d,
        ["CL"] = 2.26d,
        ["MCL"] = 0.76d,
        ["NG"] = 2.26d,
        ["QG"] = 1.26d,
        ["QM"] = 1.96d,
        ["RB"] = 2.26d,
        ["PL"] = 2.31d,
        ["GC"] = 2.31d,
        ["MGC"] = 0.76d,
        ["HG"] = 2.31d,
        ["SI"] = 2.31d,
        ["YM"] = 2.09d,
        ["MYM"] = 0.61d,
        ["ZL"] = 2.86d,
        ["ZM"] = 2.86d,
        ["ZS"] = 2.86d,
        ["ZW"] = 2.86d,
        ["ZO"] = 2.86d,
    };
}
