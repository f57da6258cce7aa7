/*
 * Builds the instrument menu as named, ordered groups. It drops null or symbol-less instruments,
 * keeps one instrument per provider identity key, and assigns each survivor a group name from
 * keyword tokens and symbol shapes. Groups are then ranked by a fixed table, and instruments are
 * sorted within each group. The strings returned by GetGroupName must match the GetGroupOrder keys
 * exactly to get their rank, and any other name sorts after "Other". Futures detection runs before
 * the spot, option and other checks, so an instrument matching several keywords lands in the first
 * matching group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalteVan.Core.DataProviders.Common;

namespace GalteVan.Core.ViewModels.Instruments;

public static class InstrumentMenuGrouper
{
    public static IReadOnlyList<InstrumentMenuGroup> GroupForMenu(
        IEnumerable<InstrumentViewModel> instruments)
    {
        if (instruments == null)
        {
            return Array.Empty<InstrumentMenuGroup>();
        }

        // Instruments sharing a provider key, compared ignoring case, collapse to the one with the
        // highest preference score. Ties go to the lowest positive Id, and an Id of zero or less
        // counts as int.MaxValue, so scores 2 and 2 with Ids 0 and 7 keep Id 7. Groups with the
        // same rank, such as unknown names that all get 100, fall back to alphabetical order.
        // Within a group, perpetuals come first, then other instruments, then dated delivery
        // contracts, then sorting by Symbol, LocalSymbol and DpId.
        return instruments
            .Where(instrument => instrument != null && !string.IsNullOrWhiteSpace(instrument.Symbol))
            .GroupBy(instrument => InstrumentProviderIdentity.GetKey(instrument.DataModel),
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group
                .OrderByDescending(instrument =>
                    InstrumentProviderIdentity.GetPreferenceScore(instrument.DataModel))
                .ThenBy(instrument => instrument.Id <= 0 ? int.MaxValue : instrument.Id)
                .First())
            .GroupBy(GetGroupName)
            .OrderBy(group => GetGroupOrder(group.Key))
            .ThenBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => new InstrumentMenuGroup(
                group.Key,
                group
                    .OrderBy(GetInstrumentOrder)
                    .ThenBy(instrument => instrument.Symbol, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(instrument => instrument.LocalSymbol, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(instrument => instrument.DpId, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()))
            .ToList();
    }

    private static string GetGroupName(InstrumentViewModel instrument)
    {
        // Null properties interpolate as empty text. Normalize turns '-', '_' and '/' into spaces,
        // so "USDT-M" yields the tokens "USDT" and "M", not "USDT-M".
        string searchText = Normalize($"{instrument.Type} {instrument.Exchanges} {instrument.Product} {instrument.Currency} {instrument.Symbol} {instrument.Description}");
        HashSet<string> tokens = GetTokens(searchText);

        if (IsFutures(instrument, searchText, tokens))
        {
            return GetFuturesGroupName(instrument);
        }

        if (tokens.Contains("SPOT"))
        {
            return GetSpotGroupName(instrument);
        }

        // The token check needs the exact word "OPT". The substring check on OPTION also matches
        // "OPTIONS" or any longer word containing it.
        if (tokens.Contains("OPT") || searchText.Contains("OPTION"))
        {
            return "Options";
        }

        if (tokens.Contains("STK") || tokens.Contains("STOCK") || tokens.Contains("EQUITY"))
        {
            return "Stocks";
        }

        if (tokens.Contains("FOREX") || tokens.Contains("FX") || tokens.Contains("CASH"))
        {
            return "Forex";
        }

        if (tokens.Contains("IND") || tokens.Contains("INDEX") || tokens.Contains("INDICES"))
        {
            return "Indexes";
        }

        if (tokens.Contains("CRYPTO") || searchText.Contains("CRYPTOCURRENCY"))
        {
            return "Cryptocurrency";
        }

        return "Other";
    }

    private static int GetGroupOrder(string groupName)
    {
        // The switch is case-sensitive and exact, so a group name spelled differently from what
        // GetGroupName returns gets 100.
        return groupName switch
        {
            "Perps - USDT" => 0,
            "Perps - USDC" => 1,
            "Perps - Coin/USD" => 2,
            "Futures - Delivery" => 10,
            "Futures - Other" => 11,
            "Spot - USDT" => 20,
            "Spot - USDC" => 21,
            "Spot - BTC" => 22,
            "Spot - ETH" => 23,
            "Spot - KCS" => 24,
            "Spot - Fiat/USD1" => 25,
            "Spot - ALTS" => 26,
            "Cryptocurrency" => 30,
            "Stocks" => 40,
            "Options" => 50,
            "Forex" => 60,
            "Indexes" => 70,
            "Other" => 99,
            _ => 100
        };
    }

    /// <summary>
    /// Sorting keys are 0 for perpetual, 5 for neither, and 20 for dated delivery. The perpetual
    /// test runs first, and a symbol that looks perpetual is never treated as dated anyway.
    /// </summary>
    private static int GetInstrumentOrder(InstrumentViewModel instrument)
    {
        if (IsPerpetualInstrument(instrument))
        {
            return 0;
        }

        if (IsDatedDeliveryInstrument(instrument))
        {
            return 20;
        }

        return 5;
    }

    private static bool IsFutures(
        InstrumentViewModel instrument,
        string searchText,
        HashSet<string> tokens)
    {
        // FUTURE and PERPETUAL are substring checks, so plural forms match too. FUT, PERP, USDM
        // and COINM must appear as whole tokens.
        return tokens.Contains("FUT") ||
               searchText.Contains("FUTURE", StringComparison.OrdinalIgnoreCase) ||
               searchText.Contains("PERPETUAL", StringComparison.OrdinalIgnoreCase) ||
               tokens.Contains("PERP") ||
               tokens.Contains("USDM") ||
               tokens.Contains("COINM") ||
               IsPerpetualInstrument(instrument) ||
               IsDatedDeliveryInstrument(instrument);
    }

    private static string GetFuturesGroupName(InstrumentViewModel instrument)
    {
        // Dated delivery wins over the currency checks. After that, a currency match or a symbol
        // suffix decides the group. For example, "XBTUSDTM" ends in "USDTM" and goes to USDT. A
        // futures match with currency EUR and no suffix falls through to "Futures - Other".
        if (IsDatedDeliveryInstrument(instrument))
        {
            return "Futures - Delivery";
        }

        string asset = NormalizeAsset(instrument?.Currency);
        string symbol = instrument?.Symbol ?? string.Empty;
        if (string.Equals(asset, "USDT", StringComparison.OrdinalIgnoreCase) ||
            symbol.EndsWith("USDTM", StringComparison.OrdinalIgnoreCase))
        {
            return "Perps - USDT";
        }

        if (string.Equals(asset, "USDC", StringComparison.OrdinalIgnoreCase) ||
            symbol.EndsWith("USDCM", StringComparison.OrdinalIgnoreCase))
        {
            return "Perps - USDC";
        }

        if (string.Equals(asset, "USD", StringComparison.OrdinalIgnoreCase) ||
            symbol.EndsWith("USDM", StringComparison.OrdinalIgnoreCase))
        {
            return "Perps - Coin/USD";
        }

        return "Futures - Other";
    }

    private static string GetSpotGroupName(InstrumentViewModel instrument)
    {
        string asset = NormalizeAsset(instrument?.Currency);
        // The currency is trimmed and uppercased before matching. A missing currency becomes empty
        // and lands in "Spot - ALTS".
        return asset switch
        {
            "USDT" => "Spot - USDT",
            "USDC" => "Spot - USDC",
            "BTC" or "XBT" => "Spot - BTC",
            "ETH" => "Spot - ETH",
            "KCS" => "Spot - KCS",
            "USD1" or "EUR" or "USD" or "GBP" or "AUD" or "CAD" or "JPY" => "Spot - Fiat/USD1",
            _ => "Spot - ALTS"
        };
    }

    private static bool IsPerpetualSymbol(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return false;
        }

        // "XBTUSDTM" does not end with "USDM", because its last four characters are "SDTM". The
        // three suffixes therefore never overlap.
        return symbol.EndsWith("USDTM", StringComparison.OrdinalIgnoreCase) ||
               symbol.EndsWith("USDCM", StringComparison.OrdinalIgnoreCase) ||
               symbol.EndsWith("USDM", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPerpetualInstrument(InstrumentViewModel instrument)
    {
        return GetProviderSymbols(instrument).Any(IsPerpetualSymbol);
    }

    private static bool IsDatedDeliverySymbol(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol) || IsPerpetualSymbol(symbol))
        {
            return false;
        }

        string normalized = symbol.Trim().ToUpperInvariant();
        // A symbol must end in a month-code letter followed by two digits. For example, "ESZ24"
        // has digits '2' and '4' and 'Z' third from last, so it returns true. "BTC1" fails because
        // 'C' is not a digit.
        if (normalized.Length < 4 ||
            !char.IsDigit(normalized[normalized.Length - 1]) ||
            !char.IsDigit(normalized[normalized.Length - 2]))
        {
            return false;
        }

        return Array.IndexOf(new[] { 'F', 'G', 'H', 'J', 'K', 'M', 'N', 'Q', 'U', 'V', 'X', 'Z' },
                   normalized[normalized.Length - 3]) >= 0;
    }

    private static bool IsDatedDeliveryInstrument(InstrumentViewModel instrument)
    {
        return GetProviderSymbols(instrument).Any(IsDatedDeliverySymbol);
    }

    /// <summary>
    /// Candidates are yielded lazily in DpId, LocalSymbol, Symbol order, and blank values are
    /// skipped. The Any callers stop at the first symbol that matches.
    /// </summary>
    private static IEnumerable<string> GetProviderSymbols(InstrumentViewModel instrument)
    {
        if (instrument == null)
        {
            yield break;
        }

        if (!string.IsNullOrWhiteSpace(instrument.DpId))
        {
            yield return instrument.DpId;
        }

        if (!string.IsNullOrWhiteSpace(instrument.LocalSymbol))
        {
            yield return instrument.LocalSymbol;
        }

        if (!string.IsNullOrWhiteSpace(instrument.Symbol))
        {
            yield return instrument.Symbol;
        }
    }

    private static string NormalizeAsset(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Null becomes empty, so GetTokens always receives a string.
    /// </summary>
    private static string Normalize(string value)
    {
        return (value ?? string.Empty)
            .Replace("-", " ", StringComparison.Ordinal)
            .Replace("_", " ", StringComparison.Ordinal)
            .Replace("/", " ", StringComparison.Ordinal)
            .ToUpperInvariant();
    }

    private static HashSet<string> GetTokens(string value)
    {
        // RemoveEmptyEntries drops the empty pieces left by adjacent separators, such as ") (".
        // The set ignores case, though its input is already uppercase.
        return value.Split(new[] { ' ', ',', ';', ':', '.', '(', ')', '[', ']' },
                StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
