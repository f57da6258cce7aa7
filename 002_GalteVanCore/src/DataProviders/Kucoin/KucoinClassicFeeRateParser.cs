using System.Globalization;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Kucoin;

/// <summary>
/// Exact account/pair fee record returned by KuCoin Classic's authenticated personal-fee endpoints.
/// Rates are decimal fractions: 0.001 means 0.1%.
/// </summary>
internal sealed record KucoinClassicFeeRate(
    KucoinMarketType MarketType,
    string Symbol,
    double MakerFeeRate,
    double TakerFeeRate);

/// <summary>
/// Normalized authenticated fee value and its fetch timestamp. No generic or
/// estimated provider value is stored through this wrapper.
/// </summary>
internal sealed record KucoinCachedFeeRate(
    KucoinClassicFeeRate Rate,
    DateTime CachedAtUtc);

/// <summary>
/// The Source strings are fixed display texts that say where a fee came from or why it is
/// unavailable.
/// </summary>
internal static class KucoinClassicFeeRateParser
{
    public const string ExactAccountPairSource =
        "KuCoin Classic account/pair actual fee (/api/v1/trade-fees)";

    public const string NotLoadedSource =
        "Unavailable until an exact KuCoin Classic account/pair fee lookup is performed";

    public const string GeneralPermissionRequiredSource =
        "Unavailable: KuCoin General permission is required for Classic fee lookup";

    public const string PrivateAccountRequiredSource =
        "Unavailable: a validated KuCoin Classic private account is required for exact fee lookup";

    public const string NarrowSelectionRequiredSource =
        "Unavailable: narrow the instrument results for exact KuCoin Classic fee lookup";

    /// <summary>
    /// Parses /api/v1/trade-fees: data is an array bounded to the requested comma-separated symbols.
    /// Fee rates are numeric strings/numbers, not percentage points.
    /// </summary>
    public static IReadOnlyList<KucoinClassicFeeRate> ParseSpot(JObject response)
    {
        if (response?["data"] is not JArray rows) return Array.Empty<KucoinClassicFeeRate>();

        // Rows that are not objects or fail parsing are dropped silently; an empty list means no
        // usable entries, not an error.
        return rows
            .OfType<JObject>()
            .Select(row => TryParse(row, KucoinMarketType.Spot, out var rate) ? rate : null)
            .Where(rate => rate is not null)
            .Cast<KucoinClassicFeeRate>()
            .ToList();
    }

    /// <summary>
    /// Futures replies carry a single object in data, not an array, so at most one rate is returned
    /// and null covers both a missing and an invalid entry.
    /// </summary>
    public static KucoinClassicFeeRate? ParseFutures(JObject response)
    {
        return response?["data"] is JObject data
               && TryParse(data, KucoinMarketType.Futures, out var rate)
            ? rate
            : null;
    }

    private static bool TryParse(JObject data, KucoinMarketType marketType, out KucoinClassicFeeRate? rate)
    {
        rate = null;
        // A symbol of only whitespace is rejected, and surrounding spaces are trimmed so the
        // record key matches the requested symbol.
        var symbol = data?["symbol"]?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(symbol)
            || !TryParseFiniteRate(data?["makerFeeRate"], out var makerRate)
            || !TryParseFiniteRate(data?["takerFeeRate"], out var takerRate))
        {
            return false;
        }

        rate = new KucoinClassicFeeRate(marketType, symbol, makerRate, takerRate);
        return true;
    }

    /// <summary>
    /// Both null tokens and unparseable or non-finite text (NaN, Infinity) fail here, so a missing
    /// rate is never read as a zero fee; the out value is then meaningless.
    /// </summary>
    private static bool TryParseFiniteRate(JToken? token, out double rate)
    {
        rate = 0;
        // A JValue number or string is formatted and parsed with invariant culture, which keeps
        // "0.001" from being misread under comma-decimal locales.
        return token is not null
               && double.TryParse(
                   token is JValue value ? value.ToString(CultureInfo.InvariantCulture) : token.ToString(),
                   NumberStyles.Float, CultureInfo.InvariantCulture, out rate)
               && double.IsFinite(rate);
    }
}
