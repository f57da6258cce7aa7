/*
 * Holds a fixed allowlist of futures roots with their exchanges and descriptions, and parses or
 * builds outright contract symbols made of a root, a month code and year digits. Input symbols are
 * first normalized (upper-cased and trimmed, with delayed-feed and dot suffixes cut), then matched
 * against roots tried longest first. ExtractRoot feeds TryParseContractMonth, which in turn drives
 * the allow checks and the sort keys. When a symbol cannot be parsed, the sort helpers fall back
 * to reading a month and year from a display name. One- and two-digit years are resolved against
 * the current clock, so results can shift as the date changes.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalteVan.Core.DataProviders.Rithmic.Models;

namespace GalteVan.Core.DataProviders.Rithmic;

public static class RithmicAllowedInstrumentCatalog
{
    /// <summary>
    /// The keys of this table are the complete set of allowed roots, and lookups ignore case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Descriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["ES"] = "E-mini S&P 500",
        ["NKD"] = "Nikkei NKD",
        ["NQ"] = "E-mini NASDAQ 100",
        ["YM"] = "Mini-DOW",
        ["EMD"] = "E-mini Midcap 400",
        ["RTY"] = "Russell 2000",
        ["MBT"] = "Micro Bitcoin Futures",
        ["6A"] = "Australian Dollar",
        ["M6A"] = "E-micro Australian Dollar",
        ["6B"] = "British Pound",
        ["M6B"] = "E-micro British Pound",
        ["6C"] = "Canadian Dollar",
        ["M6C"] = "E-micro Canadian Dollar",
        ["6E"] = "E-mini Euro FX",
        ["M6E"] = "E-micro Euro",
        ["6J"] = "Japanese Yen",
        ["6S"] = "Swiss Franc",
        ["6N"] = "New Zealand Dollar",
        ["6M"] = "Mexican Peso",
        ["HE"] = "Lean Hogs",
        ["LE"] = "Live Cattle",
        ["GF"] = "Feeder Cattle",
        ["ZW"] = "Wheat",
        ["ZS"] = "Soybeans",
        ["ZM"] = "Soybean Meal",
        ["ZL"] = "Soybean Oil",
        ["CL"] = "Crude Oil",
        ["MCL"] = "Micro Crude Oil",
        ["QM"] = "E-mini Crude Oil",
        ["NG"] = "Natural Gas",
        ["QG"] = "E-mini Natural Gas",
        ["RB"] = "New York Harbor",
        ["GC"] = "Gold",
        ["MGC"] = "E-micro Gold",
        ["SI"] = "Silver",
        ["HG"] = "Copper",
        ["PL"] = "Platinum",
        ["MES"] = "Micro E-Mini S&P 500",
        ["MYM"] = "Micro E-Mini Dow Jones",
        ["MNQ"] = "Micro E-Mini Nasdaq-100",
        ["M2K"] = "Micro E-Mini Russell 2000"
    };

    /// <summary>
    /// CME-Delayed repeats the CME list, so callers wanting distinct real exchanges must skip it,
    /// as GetExchangesForRoot and CreateFallbackInstruments do.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> RootsByExchange = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["CME"] = ["ES", "NKD", "NQ", "YM", "EMD", "RTY", "MBT", "6A", "M6A", "6B", "M6B", "6C", "M6C", "6E", "M6E", "6J", "6S", "6N", "6M", "MES", "MYM", "MNQ", "M2K"],
        ["CME-Delayed"] = ["ES", "NKD", "NQ", "YM", "EMD", "RTY", "MBT", "6A", "M6A", "6B", "M6B", "6C", "M6C", "6E", "M6E", "6J", "6S", "6N", "6M", "MES", "MYM", "MNQ", "M2K"],
        ["CBOT"] = ["ZW", "ZS", "ZM", "ZL"],
        ["NYMEX"] = ["CL", "MCL", "QM", "NG", "QG", "RB", "HE", "LE", "GF", "PL"],
        ["COMEX"] = ["GC", "MGC", "SI", "HG"]
    };

    private static readonly IReadOnlyDictionary<char, int> MonthCodeToNumber = new Dictionary<char, int>
    {
        ['F'] = 1, ['G'] = 2, ['H'] = 3, ['J'] = 4, ['K'] = 5, ['M'] = 6,
        ['N'] = 7, ['Q'] = 8, ['U'] = 9, ['V'] = 10, ['X'] = 11, ['Z'] = 12
    };

    /// <summary>
    /// Reverse of the month-code table, used only when building symbols.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, char> NumberToMonthCode = MonthCodeToNumber
        .ToDictionary(pair => pair.Value, pair => pair.Key);

    /// <summary>
    /// Roots listed here are limited to March, June, September and December by
    /// GetHistoricalContractMonths.
    /// </summary>
    private static readonly ISet<string> QuarterlyContractRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "ES", "MES", "NQ", "MNQ", "YM", "MYM", "RTY", "M2K", "EMD", "NKD", "MBT",
        "6A", "M6A", "6B", "M6B", "6C", "M6C", "6E", "M6E", "6J", "6S", "6N", "6M"
    };

    /// <summary>
    /// Longer roots are tried before shorter ones, so a longer root wins whenever a shorter one is
    /// also its prefix; ties are broken alphabetically to keep the order fixed.
    /// </summary>
    private static readonly string[] RootsByLength = Descriptions.Keys
        .OrderByDescending(root => root.Length)
        .ThenBy(root => root, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// A new array is built on every access.
    /// </summary>
    public static IReadOnlyCollection<string> AllowedRoots => Descriptions.Keys.ToArray();

    /// <summary>
    /// A blank or unknown exchange yields the full allowlist rather than an empty result; known
    /// names match case-insensitively after trimming.
    /// </summary>
    public static IEnumerable<string> GetRootsForExchange(string? exchange)
    {
        if (string.IsNullOrWhiteSpace(exchange))
            return AllowedRoots;

        string normalizedExchange = exchange.Trim();
        return RootsByExchange.TryGetValue(normalizedExchange, out string[]? roots)
            ? roots
            : AllowedRoots;
    }

    /// <summary>
    /// A blank root lists every exchange except CME-Delayed. Otherwise the result holds each
    /// exchange whose list contains the root, so "ES" gives both CME and CME-Delayed, and an
    /// unknown root gives an empty array.
    /// </summary>
    public static IEnumerable<string> GetExchangesForRoot(string? root)
    {
        if (string.IsNullOrWhiteSpace(root))
            return RootsByExchange.Keys.Where(exchange =>
                !string.Equals(exchange, "CME-Delayed", StringComparison.OrdinalIgnoreCase));

        return RootsByExchange
            .Where(pair => pair.Value.Any(value => string.Equals(value, root.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Select(pair => pair.Key)
            .ToArray();
    }

    /// <summary>
    /// Permissive filter that returns true for blank input, "*", numeric month-year terms such as
    /// "3/25", and any term with a recognized root. Only a short alphanumeric token without a root
    /// is checked for prefix overlap: "N" passes through NQ, NKD or NG, while "XY" fails.
    /// </summary>
    public static bool CanSearchTermMatchAllowedRoot(string? searchTerm)
    {
        string normalized = NormalizeCandidate(searchTerm);
        if (string.IsNullOrWhiteSpace(normalized) || normalized == "*")
            return true;

        if (Regex.IsMatch(normalized, @"^\d{1,2}[-/]\d{2,4}$"))
            return true;

        if (!string.IsNullOrWhiteSpace(ExtractRoot(normalized)))
            return true;

        // Longer terms, or terms with spaces or punctuation, are not judged here and pass.
        if (!Regex.IsMatch(normalized, @"^[A-Z0-9]{1,4}$"))
            return true;

        // Reject clearly unrelated prefixes.
        return AllowedRoots.Any(allowedRoot =>
            allowedRoot.StartsWith(normalized, StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only a root is required, so "ES", "ESZ5" and "ES-SPREAD" all pass here, while
    /// IsAllowedOutrightFutureSymbol rejects the first and the last.
    /// </summary>
    public static bool IsAllowedSymbol(string? symbol)
    {
        string root = ExtractRoot(symbol);
        return !string.IsNullOrWhiteSpace(root);
    }

    public static bool IsAllowedOutrightFutureSymbol(string? symbol)
    {
        return TryParseContractMonth(symbol, out _, out _, out _);
    }

    public static bool IsAllowedInstrument(RithmicInstrument? instrument)
    {
        if (instrument == null)
            return false;

        // Either field may carry the contract code, and matching on one of them is enough.
        return IsAllowedOutrightFutureSymbol(instrument.Symbol)
            || IsAllowedOutrightFutureSymbol(instrument.DpId);
    }

    /// <summary>
    /// Returns the upper-case root key. A prefix counts only if the symbol ends there or the next
    /// character is a month code, a digit, '-', '_' or '.', so "ESZ5" gives "ES" and "ESA" gives
    /// empty.
    /// </summary>
    public static string ExtractRoot(string? symbol)
    {
        string normalized = NormalizeCandidate(symbol);
        if (string.IsNullOrWhiteSpace(normalized))
            return string.Empty;

        foreach (string root in RootsByLength)
        {
            if (!normalized.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                continue;

            if (normalized.Length == root.Length)
                return root;

            char next = normalized[root.Length];
            if (IsFuturesMonthCode(next) || char.IsDigit(next) || next is '-' or '_' or '.')
                return root;
        }

        return string.Empty;
    }

    /// <summary>
    /// Example: "ESZ5" gives root ES, month 12 and a year resolved from the single digit 5.
    /// "ESZ5-ESH6" fails because characters follow the year. The out values stay empty or zero on
    /// failure.
    /// </summary>
    public static bool TryParseContractMonth(string? symbol, out string root, out int month, out int year)
    {
        root = string.Empty;
        month = 0;
        year = 0;

        string normalized = NormalizeCandidate(symbol);
        if (string.IsNullOrWhiteSpace(normalized))
            return false;

        root = ExtractRoot(normalized);
        // The symbol needs at least a month code and one digit after the root.
        if (string.IsNullOrWhiteSpace(root) || normalized.Length <= root.Length + 1)
            return false;

        // The month letter must sit directly after the root, so "ES-Z5" or "ES25" fail.
        char monthCode = normalized[root.Length];
        if (!MonthCodeToNumber.TryGetValue(monthCode, out month))
            return false;

        int yearStart = root.Length + 1;
        int yearLength = 0;
        while (yearStart + yearLength < normalized.Length && char.IsDigit(normalized[yearStart + yearLength]))
            yearLength++;

        if (yearLength == 0)
            return false;

        // Reject calendar spreads and contracts with extra suffixes. The explicit
        // allowlist is outrights only.
        if (yearStart + yearLength != normalized.Length)
            return false;

        string yearDigits = normalized.Substring(yearStart, yearLength);
        year = ResolveContractYear(yearDigits);

        return year > 0;
    }

    /// <summary>
    /// Lower values sort first. For example, with asOf 20 March 2025 the floor is April 2025. In
    /// 2025, ESM5 is 2 months out and scores 1002, while ESH5 is 1 month back and scores 2001.
    /// Anything unparsable gets int.MaxValue and sorts last.
    /// </summary>
    public static int GetContractSearchSortValue(string? symbol, string? displayName, DateTime asOf)
    {
        if (!TryParseContractMonth(symbol, out _, out int month, out int year)
            && !TryParseDisplayMonthYear(displayName, out month, out year))
        {
            return int.MaxValue;
        }

        int index = year * 12 + month;
        int floor = GetFrontMonthFloorIndex(asOf);
        int distance = index - floor;

        // Prefer the nearby front/next months, then recently expired contracts,
        // then contracts further out, and older contracts last.
        if (distance >= 0 && distance <= 12)
            return 1000 + distance;

        // Only contracts up to two months before the floor count as recently expired.
        if (distance < 0 && distance >= -2)
            return 2000 + Math.Abs(distance);

        if (distance > 12)
            return 3000 + distance;

        return 4000 + Math.Abs(distance);
    }

    /// <summary>
    /// Gives a yyyymm key, for example 202512 for ESZ25, or int.MaxValue when neither source
    /// parses.
    /// </summary>
    public static int GetContractYearMonthKey(string? symbol, string? displayName)
    {
        if (!TryParseContractMonth(symbol, out _, out int month, out int year)
            && !TryParseDisplayMonthYear(displayName, out month, out year))
        {
            return int.MaxValue;
        }

        return year * 100 + month;
    }

    /// <summary>
    /// Unknown roots are echoed back untrimmed, and null becomes an empty string.
    /// </summary>
    public static string GetDescription(string? root)
    {
        return !string.IsNullOrWhiteSpace(root) && Descriptions.TryGetValue(root.Trim(), out string? description)
            ? description
            : root ?? string.Empty;
    }

    /// <summary>
    /// Blank, unknown or non-quarterly roots get all twelve months.
    /// </summary>
    public static IReadOnlyList<int> GetHistoricalContractMonths(string? root)
    {
        if (string.IsNullOrWhiteSpace(root) || !QuarterlyContractRoots.Contains(root.Trim()))
            return [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12];

        return [3, 6, 9, 12];
    }

    /// <summary>
    /// Only the last digit of the year is written, so ES, 12 and 2025 give "ESZ5". Parsing that
    /// symbol back uses the decade rule in ResolveContractYear. The root is not checked against the
    /// allowlist.
    /// </summary>
    public static bool TryBuildContractSymbol(string? root, int month, int year, out string symbol)
    {
        symbol = string.Empty;
        if (string.IsNullOrWhiteSpace(root) || month is < 1 or > 12 || year <= 0)
            return false;

        // Cannot fail once the range check above has passed, since all twelve months are mapped.
        if (!NumberToMonthCode.TryGetValue(month, out char monthCode))
            return false;

        symbol = root.Trim().ToUpperInvariant() + monthCode + year % 10;
        return true;
    }

    /// <summary>
    /// Builds one placeholder future per root with the root as symbol, product and DpId. TickSize
    /// is 0.01 for every root. The result is de-duplicated by symbol and sorted by exchange, then
    /// by symbol.
    /// </summary>
    public static List<RithmicInstrument> CreateFallbackInstruments()
    {
        return RootsByExchange
            .Where(pair => !string.Equals(pair.Key, "CME-Delayed", StringComparison.OrdinalIgnoreCase))
            .SelectMany(pair => pair.Value.Select(root => new RithmicInstrument
            {
                Symbol = root,
                Name = GetDescription(root),
                Exchange = pair.Key,
                Exchanges = pair.Key,
                Description = GetDescription(root),
                ProductType = "Future",
                Type = "Future",
                Product = root,
                DpId = root,
                TickSize = 0.01
            }))
            .GroupBy(instrument => instrument.Symbol, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(instrument => instrument.Exchange)
            .ThenBy(instrument => instrument.Symbol)
            .ToList();
    }

    /// <summary>
    /// Example: " esz5.CME-Delayed" and "ESZ5 DELAYED" both become "ESZ5".
    /// </summary>
    private static string NormalizeCandidate(string? value)
    {
        string normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
            return string.Empty;

        // Input is already upper-cased, so an ordinal match is enough.
        normalized = normalized.Replace(" DELAYED", string.Empty, StringComparison.Ordinal);

        int delayedDelimiter = normalized.IndexOf(".CME-DELAYED", StringComparison.OrdinalIgnoreCase);
        if (delayedDelimiter > 0)
            normalized = normalized.Substring(0, delayedDelimiter);

        // Any remaining suffix after the first dot is dropped, so "NQH6.CME" becomes "NQH6". A dot
        // at position zero is left in place.
        int firstDot = normalized.IndexOf('.');
        if (firstDot > 0)
            normalized = normalized.Substring(0, firstDot);

        return normalized.Trim();
    }

    /// <summary>
    /// Tries the numeric "MM-YY" form first (slashes become dashes), then a month name followed by
    /// a year, such as "Dec 2025" or "DECEMBER-25". If the numeric form matches but its month is
    /// out of range, the method returns false without trying names.
    /// </summary>
    private static bool TryParseDisplayMonthYear(string? displayName, out int month, out int year)
    {
        month = 0;
        year = 0;
        if (string.IsNullOrWhiteSpace(displayName))
            return false;

        string normalized = displayName.Trim().ToUpperInvariant().Replace("/", "-", StringComparison.Ordinal);

        Match numeric = Regex.Match(normalized, @"\b(\d{1,2})-(\d{2,4})\b");
        if (numeric.Success
            && int.TryParse(numeric.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out month))
        {
            year = ResolveContractYear(numeric.Groups[2].Value);
            return month is >= 1 and <= 12 && year > 0;
        }

        Match named = Regex.Match(normalized, @"\b(JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC)[A-Z]*[\s\-/,]?(\d{1,4})\b", RegexOptions.IgnoreCase);
        if (!named.Success)
            return false;

        month = MonthNameToNumber(named.Groups[1].Value);
        year = ResolveContractYear(named.Groups[2].Value);
        return month > 0 && year > 0;
    }

    /// <summary>
    /// Four or more digits: the last four are taken literally. Two or three digits: the last two go
    /// into the current century and move one century ahead if that lands more than ten years in the
    /// past, so in 2025 "15" gives 2015 and "14" gives 2114.
    /// </summary>
    private static int ResolveContractYear(string? yearDigits)
    {
        if (string.IsNullOrWhiteSpace(yearDigits))
            return 0;

        yearDigits = yearDigits.Trim();
        if (yearDigits.Length >= 4
            && int.TryParse(yearDigits[^4..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int fourDigitYear))
        {
            return fourDigitYear;
        }

        if (yearDigits.Length >= 2
            && int.TryParse(yearDigits[^2..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int twoDigitYear))
        {
            int currentYear = DateTime.Now.Year;
            int century = currentYear - (currentYear % 100);
            int candidate = century + twoDigitYear;
            if (candidate < currentYear - 10)
                candidate += 100;

            return candidate;
        }

        // A single digit lands in the current decade, or the next one if that is more than a year
        // in the past; in 2025, "4" gives 2024 and "3" gives 2033.
        if (!int.TryParse(yearDigits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rawYear))
            return 0;

        rawYear %= 10;
        int decadeBase = DateTime.Now.Year - (DateTime.Now.Year % 10);
        int resolved = decadeBase + rawYear;
        if (resolved < DateTime.Now.Year - 1)
            resolved += 10;

        return resolved;
    }

    /// <summary>
    /// After the 15th the floor rolls to the next month, so 20 March gives April's index, year
    /// times 12 plus month.
    /// </summary>
    private static int GetFrontMonthFloorIndex(DateTime asOf)
    {
        DateTime date = asOf.Date;
        if (date.Day > 15)
            date = date.AddMonths(1);

        return date.Year * 12 + date.Month;
    }

    private static int MonthNameToNumber(string? monthName)
    {
        return monthName?.Trim().ToUpperInvariant() switch
        {
            "JAN" => 1,
            "FEB" => 2,
            "MAR" => 3,
            "APR" => 4,
            "MAY" => 5,
            "JUN" => 6,
            "JUL" => 7,
            "AUG" => 8,
            "SEP" => 9,
            "OCT" => 10,
            "NOV" => 11,
            "DEC" => 12,
            _ => 0
        };
    }

    /// <summary>
    /// Accepts the same twelve letters as the keys of MonthCodeToNumber.
    /// </summary>
    private static bool IsFuturesMonthCode(char value)
    {
        return value is 'F' or 'G' or 'H' or 'J' or 'K' or 'M'
            or 'N' or 'Q' or 'U' or 'V' or 'X' or 'Z';
    }
}
