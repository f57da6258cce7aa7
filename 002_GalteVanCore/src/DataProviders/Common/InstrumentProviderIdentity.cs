/*
 * Builds a composite identity key for instruments and uses it to compare, deduplicate and filter
 * them. The key combines the connection id, a normalized market type, an exchange discriminator
 * and an upper-cased provider symbol. Equals, Distinct and ExceptExisting all compare these keys
 * case-insensitively. When several rows share a key, SelectPreferred picks a canonical row by
 * score and then by lowest positive Id. CreateMergedPreferred keeps that row's Id and ConnectionId
 * and fills the other fields from the row with the richest provider XML. ProviderData is parsed as
 * XML on demand, and parse failures in the helpers fall back to a default instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataProviders.Common;

/// <summary>
/// Shared identity rules for provider instruments. Database persistence and open-chart adoption
/// must use the same broker/market/provider-symbol key.
/// </summary>
public static class InstrumentProviderIdentity
{
    /// <summary>
    /// The unit-separator control character joins the key parts, so a symbol containing ordinary
    /// punctuation such as '-' or '|' cannot blur the boundary between parts.
    /// </summary>
    private const char KeySeparator = '\u001F';

    public static string GetProviderSymbol(Instrument? instrument)
    {
        if (instrument is null)
        {
            return string.Empty;
        }

        // Falls back from DpId to LocalSymbol to Symbol and skips whitespace-only values; for
        // example, DpId "  " with LocalSymbol " btc-usdt " yields "BTC-USDT".
        return FirstNonEmpty(instrument.DpId, instrument.LocalSymbol, instrument.Symbol)?.Trim().ToUpperInvariant()
            ?? string.Empty;
    }

    public static string GetMarketType(Instrument? instrument)
    {
        if (instrument is null)
        {
            return string.Empty;
        }

        // Type wins over Exchanges; Exchanges is only inspected when Type is blank.
        var marketValue = FirstNonEmpty(instrument.Type, instrument.Exchanges)?.Trim() ?? string.Empty;
        // SPOT is tested first, so a value containing both "SPOT" and "FUTURE" maps to SPOT.
        // "Perpetual Swap" maps to FUTURES, while "PERP" must match exactly, so "PERPS" passes
        // through unchanged.
        if (marketValue.IndexOf("SPOT", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "SPOT";
        }

        if (marketValue.IndexOf("FUTURE", StringComparison.OrdinalIgnoreCase) >= 0
            || marketValue.IndexOf("PERPETUAL", StringComparison.OrdinalIgnoreCase) >= 0
            || marketValue.Equals("PERP", StringComparison.OrdinalIgnoreCase))
        {
            return "FUTURES";
        }

        // Unrecognized values pass through upper-cased (for example, "margin" becomes "MARGIN"),
        // and a blank value yields an empty string.
        return marketValue.ToUpperInvariant();
    }

    public static string GetKey(Instrument? instrument)
    {
        if (instrument is null)
        {
            return string.Empty;
        }

        // The invariant culture keeps the ConnectionId text stable across machine cultures. A
        // KuCoin futures row on connection 7 yields "7␟FUTURES␟␟BTCUSDTM", with an empty
        // discriminator between the separators.
        return string.Join(
            KeySeparator,
            instrument.ConnectionId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            GetMarketType(instrument),
            GetExchangeDiscriminator(instrument),
            GetProviderSymbol(instrument));
    }

    /// <summary>
    /// Some brokers, including KuCoin, expose every instrument in a feed under one exchange label.
    /// Their market suffix and typed provider contract are authoritative, so the generic exchange
    /// label must not split BTC-USDT and BTCUSDTM into two chart instruments.
    /// </summary>
    public static string GetExchangeDiscriminator(Instrument? instrument)
    {
        // KuCoin rows get an empty discriminator, so only connection, market type and symbol
        // separate them.
        if (instrument is null || IsKucoinInstrument(instrument))
        {
            return string.Empty;
        }

        // The Exchanges field comes first; only when it is blank is the first non-blank Exchange
        // or Exchanges element read from the ProviderData XML.
        return FirstNonEmpty(
                instrument.Exchanges,
                ReadProviderField(instrument.ProviderData, "Exchange", "Exchanges"))
            ?.Trim()
            .ToUpperInvariant()
            ?? string.Empty;
    }

    public static bool IsKucoinInstrument(Instrument? instrument)
    {
        var providerData = instrument?.ProviderData;
        // This is a raw substring test, not an XML parse, so it also matches the tag when it is
        // nested or inside malformed XML.
        return !string.IsNullOrWhiteSpace(providerData)
            && providerData.IndexOf("<KucoinInstrument", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool Equals(Instrument? left, Instrument? right)
    {
        // A null on either side is never equal, even when both sides are null.
        if (left is null || right is null)
        {
            return false;
        }

        return string.Equals(GetKey(left), GetKey(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Prefer the strongest canonical row. Provider metadata takes precedence over legacy generated
    /// instruments, otherwise falls back to the oldest row for deterministic compatibility.
    /// </summary>
    public static Instrument? SelectPreferred(IEnumerable<Instrument> instruments)
    {
        // Highest score wins, and ties go to the smallest positive Id. Non-positive Ids are mapped
        // to int.MaxValue so they sort after every positive one. Empty input returns null.
        return (instruments ?? Enumerable.Empty<Instrument>())
            .Where(instrument => instrument != null)
            .OrderByDescending(GetPreferenceScore)
            .ThenBy(instrument => instrument.Id <= 0 ? int.MaxValue : instrument.Id)
            .FirstOrDefault();
    }

    public static int GetPreferenceScore(Instrument? instrument)
    {
        if (instrument is null)
        {
            // Null scores int.MinValue so it ranks below any real row.
            return int.MinValue;
        }

        // Example: Symbol "BTCUSDT" and DpId "btcusdt", with no LocalSymbol and no ProviderData.
        // The provider symbol is "BTCUSDT", so the score is 20 for DpId plus 50 for the Symbol
        // match, giving 70.
        var providerSymbol = GetProviderSymbol(instrument);
        var score = 0;
        if (!string.IsNullOrWhiteSpace(instrument.DpId))
        {
            score += 20;
        }

        if (!string.IsNullOrWhiteSpace(instrument.LocalSymbol))
        {
            score += 10;
        }

        if (!string.IsNullOrWhiteSpace(instrument.ProviderData))
        {
            score += 5;
        }

        // When DpId is blank, the provider symbol is derived from LocalSymbol itself, so any
        // non-blank LocalSymbol earns this bonus automatically.
        if (!string.IsNullOrWhiteSpace(providerSymbol)
            && string.Equals(instrument.LocalSymbol?.Trim(), providerSymbol, StringComparison.OrdinalIgnoreCase))
        {
            score += 25;
        }

        // The Symbol match is the heaviest bonus, so it outweighs DpId, LocalSymbol and
        // ProviderData combined (35).
        if (!string.IsNullOrWhiteSpace(providerSymbol)
            && string.Equals(instrument.Symbol?.Trim(), providerSymbol, StringComparison.OrdinalIgnoreCase))
        {
            score += 50;
        }

        return score;
    }

    public static Instrument CreateMergedPreferred(IEnumerable<Instrument> instruments)
    {
        // The list is materialized once because it is enumerated by SelectPreferred, the metadata
        // ordering and every field fallback.
        var rows = (instruments ?? Enumerable.Empty<Instrument>()).Where(instrument => instrument != null).ToList();
        // Empty or all-null input throws, which guarantees that metadataOrder.First below has at
        // least one row.
        var canonical = SelectPreferred(rows)
            ?? throw new ArgumentException("At least one instrument is required.", nameof(instruments));
        var providerSymbol = GetProviderSymbol(canonical);
        // KuCoin XML whose Symbol agrees with the canonical provider symbol ranks first. After
        // that come rows with richer XML, more filled fields, higher score and, last, lower
        // positive Id.
        var metadataOrder = rows
            .OrderByDescending(instrument => IsCompatibleKucoinProviderData(instrument.ProviderData, providerSymbol))
            .ThenByDescending(instrument => GetProviderDataCompletenessScore(instrument.ProviderData))
            .ThenByDescending(GetPersistedFieldCompletenessScore)
            .ThenByDescending(GetPreferenceScore)
            .ThenBy(instrument => instrument.Id <= 0 ? int.MaxValue : instrument.Id)
            .ToList();
        var richest = metadataOrder.First();

        // Id and ConnectionId always come from the canonical row. Each other string field tries
        // the richest row, then the canonical row, then any row in metadata order. ProviderData is
        // taken whole from the first row in metadata order that has it, never merged.
        return new Instrument
        {
            Id = canonical.Id,
            ConnectionId = canonical.ConnectionId,
            DpId = FirstNonEmpty(richest.DpId, canonical.DpId, FirstNonEmpty(metadataOrder.Select(row => row.DpId))),
            LocalSymbol = FirstNonEmpty(richest.LocalSymbol, canonical.LocalSymbol, FirstNonEmpty(metadataOrder.Select(row => row.LocalSymbol))),
            Type = FirstNonEmpty(richest.Type, canonical.Type, FirstNonEmpty(metadataOrder.Select(row => row.Type))),
            Symbol = FirstNonEmpty(richest.Symbol, canonical.Symbol, FirstNonEmpty(metadataOrder.Select(row => row.Symbol))),
            Description = FirstNonEmpty(richest.Description, canonical.Description, FirstNonEmpty(metadataOrder.Select(row => row.Description))),
            Country = FirstNonEmpty(richest.Country, canonical.Country, FirstNonEmpty(metadataOrder.Select(row => row.Country))),
            Exchanges = FirstNonEmpty(richest.Exchanges, canonical.Exchanges, FirstNonEmpty(metadataOrder.Select(row => row.Exchanges))),
            Currency = FirstNonEmpty(richest.Currency, canonical.Currency, FirstNonEmpty(metadataOrder.Select(row => row.Currency))),
            Multiplier = FirstMeaningfulMultiplier(richest, canonical, metadataOrder),
            Product = FirstNonEmpty(richest.Product, canonical.Product, FirstNonEmpty(metadataOrder.Select(row => row.Product))),
            PriceIncrements = FirstNonEmpty(richest.PriceIncrements, canonical.PriceIncrements, FirstNonEmpty(metadataOrder.Select(row => row.PriceIncrements))),
            TradingHours = FirstNonEmpty(richest.TradingHours, canonical.TradingHours, FirstNonEmpty(metadataOrder.Select(row => row.TradingHours))),
            ProviderData = FirstNonEmpty(metadataOrder.Select(row => row.ProviderData))
        };
    }

    public static IReadOnlyList<Instrument> Distinct(IEnumerable<Instrument> instruments)
    {
        // Rows with a blank provider symbol are dropped before grouping. One preferred row is kept
        // per key, in the order each key first appears.
        return (instruments ?? Enumerable.Empty<Instrument>())
            .Where(instrument => instrument != null && !string.IsNullOrWhiteSpace(GetProviderSymbol(instrument)))
            .GroupBy(GetKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => SelectPreferred(group))
            .Where(instrument => instrument != null)
            .Select(instrument => instrument!)
            .ToList();
    }

    public static IReadOnlyList<Instrument> ExceptExisting(
        IEnumerable<Instrument> existing,
        IEnumerable<Instrument> candidates)
    {
        var existingKeys = (existing ?? Enumerable.Empty<Instrument>())
            .Where(instrument => instrument != null)
            .Select(GetKey)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Candidates are deduplicated first, so duplicates within the candidate list also collapse
        // to one row.
        return Distinct(candidates)
            .Where(candidate => !existingKeys.Contains(GetKey(candidate)))
            .ToList();
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        // Returns null when every value is blank or the array itself is null.
        return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    private static string? FirstNonEmpty(IEnumerable<string?> values)
    {
        return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    private static double? FirstMeaningfulMultiplier(
        Instrument? richest,
        Instrument? canonical,
        IEnumerable<Instrument>? metadataOrder)
    {
        // Takes the first finite, positive multiplier, checking the richest row, then the
        // canonical row, then the rows in metadata order.
        foreach (var value in new[] { richest?.Multiplier, canonical?.Multiplier }
                     .Concat(metadataOrder?.Select(row => row.Multiplier) ?? Array.Empty<double?>()))
        {
            if (value.HasValue && double.IsFinite(value.Value) && value.Value > 0)
            {
                return value;
            }
        }

        // If no value is finite and positive, falls back to the first non-null value even if it is
        // zero, negative or NaN.
        return richest?.Multiplier
               ?? canonical?.Multiplier
               ?? metadataOrder?.FirstOrDefault(row => row.Multiplier.HasValue)?.Multiplier;
    }

    private static int GetPersistedFieldCompletenessScore(Instrument? instrument)
    {
        if (instrument is null)
        {
            return 0;
        }

        // Counts the 11 non-blank string fields, plus one for a positive multiplier, for a maximum
        // of 12.
        var score = new[]
            {
                instrument.DpId,
                instrument.LocalSymbol,
                instrument.Type,
                instrument.Symbol,
                instrument.Description,
                instrument.Country,
                instrument.Exchanges,
                instrument.Currency,
                instrument.Product,
                instrument.PriceIncrements,
                instrument.TradingHours
            }
            .Count(value => !string.IsNullOrWhiteSpace(value));

        if (instrument.Multiplier.HasValue && instrument.Multiplier.Value > 0)
        {
            score++;
        }

        return score;
    }

    private static int GetProviderDataCompletenessScore(string? providerData)
    {
        if (string.IsNullOrWhiteSpace(providerData))
        {
            return 0;
        }

        try
        {
            var document = XDocument.Parse(providerData);
            // Leaf elements are those with no child elements and non-blank text.
            var populatedLeaves = document.Descendants()
                .Where(element => !element.HasElements && !string.IsNullOrWhiteSpace(element.Value))
                .Count();

            // Each populated leaf weighs 10,000, so the leaf count dominates and the length capped
            // at 9,999 only breaks ties. For example, 3 leaves in 420 characters score 30,420. An
            // overflow in the checked arithmetic is caught and falls back to the length-only
            // score.
            return checked(populatedLeaves * 10_000 + Math.Min(providerData.Length, 9_999));
        }
        catch
        {
            // Unparseable XML scores below any parsed document that has at least one populated
            // leaf.
            return Math.Min(providerData.Length, 9_999);
        }
    }

    private static bool IsCompatibleKucoinProviderData(string? providerData, string providerSymbol)
    {
        if (string.IsNullOrWhiteSpace(providerData))
        {
            return false;
        }

        try
        {
            var document = XDocument.Parse(providerData);
            // The root is compared by local name, so an XML namespace on the root does not matter.
            if (!string.Equals(document.Root?.Name.LocalName, "KucoinInstrument", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The first Symbol element anywhere in the document is used, not only a direct child
            // of the root.
            var rawSymbol = document.Descendants()
                .FirstOrDefault(element => string.Equals(element.Name.LocalName, "Symbol", StringComparison.OrdinalIgnoreCase))
                ?.Value;
            if (string.IsNullOrWhiteSpace(rawSymbol))
            {
                // A KuCoin payload without a Symbol element is treated as compatible with any
                // provider symbol.
                return true;
            }

            return string.Equals(rawSymbol.Trim(), providerSymbol, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static string? ReadProviderField(string? providerData, params string[] names)
    {
        if (string.IsNullOrWhiteSpace(providerData) || names == null || names.Length == 0)
        {
            return null;
        }

        try
        {
            var nameSet = names.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The match is the first element in document order carrying any of the names; the
            // order of the names gives no priority.
            return XDocument.Parse(providerData)
                .Descendants()
                .FirstOrDefault(element => nameSet.Contains(element.Name.LocalName) && !string.IsNullOrWhiteSpace(element.Value))
                ?.Value;
        }
        catch
        {
            // Malformed XML yields null, so GetExchangeDiscriminator then falls back to an empty
            // discriminator.
            return null;
        }
    }
}
