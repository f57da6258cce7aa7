/*
 * Maps futures contract symbols to a fixed table of tick sizes and point values keyed by product
 * root. ExtractRoot normalizes a symbol and finds the longest table root it starts with that is
 * followed by a month letter, a digit or a separator. The instrument overloads try Symbol,
 * LocalSymbol, DpId and Product in that order and stop at the first hit. The resolved spec feeds
 * the point-value and tick-size lookups, the fee and margin code in this namespace, and
 * ApplyToInstrument, which writes the spec back onto the instrument.
 */
using GalteVan.Model.Model;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GalteVan.Core.Market;

/// <summary>
/// Immutable spec for one futures root; the constructor stores its values without checking them.
/// </summary>
public sealed class FuturesContractSpec
{
    public FuturesContractSpec(string root, double tickSize, double pointValue)
    {
        Root = root;
        TickSize = tickSize;
        PointValue = pointValue;
    }

    public string Root { get; }
    public double TickSize { get; }
    public double PointValue { get; }
    /// <summary>
    /// Money per one-tick move, e.g. ES: 0.25 × 50 = 12.5.
    /// </summary>
    public double TickValue => TickSize * PointValue;
}

/// <summary>
/// CME product specifications resolved from contract symbols by their root.
/// </summary>
public static class FuturesContractSpecs
{
    /// <summary>
    /// Case-insensitive, so lowercase roots resolve too; every key here is also a candidate prefix
    /// in RootsByLength.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, FuturesContractSpec> Specs = new Dictionary<string, FuturesContractSpec>(StringComparer.OrdinalIgnoreCase)
    {
        ["ES"] = new("ES", 0.25d, 50d),
        ["MES"] = new("MES", 0.25d, 5d),
        ["NQ"] = new("NQ", 0.25d, 20d),
        ["MNQ"] = new("MNQ", 0.25d, 2d),
        ["YM"] = new("YM", 1d, 5d),
        ["MYM"] = new("MYM", 1d, 0.5d),
        ["RTY"] = new("RTY", 0.1d, 50d),
        ["M2K"] = new("M2K", 0.1d, 5d),
        ["EMD"] = new("EMD", 0.1d, 100d),
        ["NKD"] = new("NKD", 5d, 5d),
        ["MBT"] = new("MBT", 5d, 0.1d),
        ["6A"] = new("6A", 0.00005d, 100000d),
        ["M6A"] = new("M6A", 0.00005d, 10000d),
        ["6B"] = new("6B", 0.0001d, 62500d),
        ["M6B"] = new("M6B", 0.0001d, 6250d),
        ["6C"] = new("6C", 0.00005d, 100000d),
        ["M6C"] = new("M6C", 0.00005d, 10000d),
        ["6E"] = new("6E", 0.00005d, 125000d),
        ["M6E"] = new("M6E", 0.00005d, 12500d),
        ["6J"] = new("6J", 0.0000005d, 12500000d),
        ["6S"] = new("6S", 0.0001d, 125000d),
        ["6N"] = new("6N", 0.0001d, 100000d),
        ["6M"] = new("6M", 0.00001d, 500000d),
        ["HE"] = new("HE", 0.025d, 400d),
        ["LE"] = new("LE", 0.025d, 400d),
        ["GF"] = new("GF", 0.025d, 500d),
        ["ZW"] = new("ZW", 0.25d, 50d),
        ["ZS"] = new("ZS", 0.25d, 50d),
        ["ZM"] = new("ZM", 0.1d, 100d),
        ["ZL"] = new("ZL", 0.01d, 600d),
        ["CL"] = new("CL", 0.01d, 1000d),
        ["MCL"] = new("MCL", 0.01d, 100d),
        ["QM"] = new("QM", 0.025d, 500d),
        ["NG"] = new("NG", 0.001d, 10000d),
        ["QG"] = new("QG", 0.005d, 2500d),
        ["RB"] = new("RB", 0.0001d, 42000d),
        ["GC"] = new("GC", 0.1d, 100d),
        ["MGC"] = new("MGC", 0.1d, 10d),
        ["SI"] = new("SI", 0.005d, 5000d),
        ["HG"] = new("HG", 0.0005d, 25000d),
        ["PL"] = new("PL", 0.1d, 50d)
    };

    /// <summary>
    /// Longer roots are tried first so a longer root wins whenever a shorter one is also its
    /// prefix, and the alphabetical tie-break keeps the order fixed. It must stay declared after
    /// Specs, since static initializers run in textual order.
    /// </summary>
    private static readonly string[] RootsByLength = Specs.Keys
        .OrderByDescending(root => root.Length)
        .ThenBy(root => root, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    public static bool TryResolve(Instrument? instrument, out FuturesContractSpec? spec)
    {
        spec = null;
        if (instrument is null)
            return false;

        // Short-circuits on the first field that yields a spec, so Symbol outranks LocalSymbol,
        // DpId and Product.
        return TryResolve(instrument.Symbol, out spec)
            || TryResolve(instrument.LocalSymbol, out spec)
            || TryResolve(instrument.DpId, out spec)
            || TryResolve(instrument.Product, out spec);
    }

    public static bool TryResolveRoot(Instrument? instrument, out string root)
    {
        // ExtractRoot returns only table roots or an empty string, so after a false return root is
        // empty.
        root = string.Empty;
        if (instrument is null)
            return false;

        root = ExtractRoot(instrument.Symbol);
        if (!string.IsNullOrWhiteSpace(root) && Specs.ContainsKey(root))
            return true;

        root = ExtractRoot(instrument.LocalSymbol);
        if (!string.IsNullOrWhiteSpace(root) && Specs.ContainsKey(root))
            return true;

        root = ExtractRoot(instrument.DpId);
        if (!string.IsNullOrWhiteSpace(root) && Specs.ContainsKey(root))
            return true;

        root = ExtractRoot(instrument.Product);
        return !string.IsNullOrWhiteSpace(root) && Specs.ContainsKey(root);
    }

    public static bool TryResolve(string? symbol, out FuturesContractSpec? spec)
    {
        spec = null;
        var root = ExtractRoot(symbol);
        return !string.IsNullOrWhiteSpace(root) && Specs.TryGetValue(root, out spec);
    }

    public static double ResolvePointValue(Instrument? instrument, double fallback = 1d)
    {
        // A non-positive fallback becomes 1 so callers can multiply by the result without zeroing
        // it.
        if (TryResolve(instrument, out var spec) && spec!.PointValue > 0d)
            return spec.PointValue;

        return fallback > 0d ? fallback : 1d;
    }

    public static double ResolveTickSize(Instrument? instrument, double fallback = 0d)
    {
        // Unlike ResolvePointValue, the fallback is returned untouched, so the default result for
        // an unknown root is 0.
        if (TryResolve(instrument, out var spec) && spec!.TickSize > 0d)
            return spec.TickSize;

        return fallback;
    }

    public static void ApplyToInstrument(Instrument? instrument)
    {
        if (instrument is null || !TryResolve(instrument, out var spec))
            return;

        // The multiplier is overwritten when missing, non-positive or more than 1e-7 away from the
        // spec; values within that tolerance stay as they are.
        if (spec!.PointValue > 0d
            && (!instrument.Multiplier.HasValue
                || instrument.Multiplier.Value <= 0d
                || Math.Abs(instrument.Multiplier.Value - spec.PointValue) > 0.0000001d))
        {
            instrument.Multiplier = spec.PointValue;
        }

        if (spec.TickSize > 0d)
        {
            // Up to ten decimals in invariant culture, so 6J's 0.0000005 stays a plain decimal
            // string.
            var tickText = spec.TickSize.ToString("0.##########", CultureInfo.InvariantCulture);
            // Only the first token of the existing increments is compared. Example: "0.25,0.5" on
            // ES is kept, while "0.5" is replaced by "0.25".
            if (!TryParsePositive(instrument.PriceIncrements, out var existingTickSize)
                || Math.Abs(existingTickSize - spec.TickSize) > 0.0000000001d)
            {
                instrument.PriceIncrements = tickText;
            }
        }
    }

    private static string ExtractRoot(string? symbol)
    {
        var normalized = Normalize(symbol);
        if (string.IsNullOrWhiteSpace(normalized))
            return string.Empty;

        // Example: "ESZ4" starts with ES followed by the month letter Z and returns "ES"; "ESTX"
        // also starts with ES, but T is no month letter, so ES is rejected.
        foreach (var root in RootsByLength)
        {
            if (!normalized.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                continue;

            // A bare root such as "NQ" matches with no suffix.
            if (normalized.Length == root.Length)
                return root;

            var suffix = normalized[root.Length];
            var hasContractSuffix = IsMonthCode(suffix)
                || char.IsDigit(suffix)
                || suffix is ' ' or '-' or '.' or '_';

            if (hasContractSuffix)
                return root;
        }

        return string.Empty;
    }

    private static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var normalized = value.Trim().ToUpperInvariant();
        // Strips a trailing delayed-feed marker, then a dotted suffix with or without that marker,
        // e.g. "ESZ4.CME" becomes "ESZ4".
        normalized = Regex.Replace(normalized, @"\s+-?DELAYED$", string.Empty, RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"\.[A-Z0-9_-]+-DELAYED$", string.Empty, RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"\.[A-Z0-9_-]+$", string.Empty, RegexOptions.IgnoreCase);
        return normalized.Trim();
    }

    /// <summary>
    /// The twelve standard futures month letters.
    /// </summary>
    private static bool IsMonthCode(char value) => value is 'F' or 'G' or 'H' or 'J' or 'K' or 'M' or 'N' or 'Q' or 'U' or 'V' or 'X' or 'Z';

    private static bool TryParsePositive(string? value, out double parsed)
    {
        parsed = 0d;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Only the first token counts, whereas the metadata resolver's ParseDouble moves on to
        // later tokens.
        var first = value
            .Split(new[] { ',', ';', '|', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault();

        return double.TryParse(first, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed)
            && double.IsFinite(parsed)
            && parsed > 0d;
    }
}
