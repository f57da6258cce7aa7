/*
 * Turns a provider-specific instrument object (BinanceInstrument, KucoinInstrument,
 * HyperliquidInstrument or RithmicInstrument) or an existing generic instrument into the shared
 * instrument model for a connection, and can wrap the result in a view model. ToInstrument chooses
 * a mapper by the object's runtime type. Each mapper fills in symbol, description, currency, type,
 * multiplier and price increments, and stores an XML snapshot of the source object made by
 * Serialize. Null or unrecognised input gives null instead of an exception.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using GalteVan.Core.DataProviders.Binance.Models;
using GalteVan.Core.DataProviders.Hyperliquid;
using GalteVan.Core.DataProviders.Kucoin;
using GalteVan.Core.DataProviders.Rithmic.Models;
using GalteVan.Core.DataProviders.Binance;
using System.Globalization;
using GalteVan.Core.DataProviders.Rithmic;
using BaseInstrument = GalteVan.Model.Model.Instrument;
using GalteVan.Core.ViewModels.Instruments;

namespace GalteVan.Core.DataProviders.Common;

public static class ProviderInstrumentMapper
{
    /// <summary>
    /// Returns null whenever ToInstrument does. Otherwise the view model gets the mapped instrument
    /// and the untouched provider object as ProviderData, while the instrument itself holds only
    /// the XML string made from that object.
    /// </summary>
    public static InstrumentViewModel? ToInstrumentViewModel(object? providerInstrument, ConnectionBase connection)
    {
        var instrument = ToInstrument(providerInstrument, connection);
        if (instrument == null)
            return null;

        return new InstrumentViewModel(instrument)
        {
            ProviderData = providerInstrument,
        };
    }

    /// <summary>
    /// A null instrument, a null connection, or a type that none of the checks below match all give
    /// null.
    /// </summary>
    public static BaseInstrument? ToInstrument(object? providerInstrument, ConnectionBase connection)
    {
        if (providerInstrument == null || connection == null)
            return null;

        if (providerInstrument is BinanceInstrument binanceInstrument)
            return ToBinanceInstrument(binanceInstrument, connection);

        if (providerInstrument is KucoinInstrument kucoinInstrument)
            return ToKucoinInstrument(kucoinInstrument, connection);

        if (providerInstrument is HyperliquidInstrument hyperliquidInstrument)
            return ToHyperliquidInstrument(hyperliquidInstrument, connection);

        if (providerInstrument is RithmicInstrument rithmicInstrument)
            return ToRithmicInstrument(rithmicInstrument, connection);

        if (providerInstrument is BaseInstrument instrument)
        {
            // A BaseInstrument input is passed through Clone and that result is returned.
            // ConnectionId is set to the connection's Id only while it is still 0, so an
            // instrument already bound to a connection keeps its id.
            var clone = (BaseInstrument)instrument.Clone();
            if (clone.ConnectionId == 0)
                clone.ConnectionId = connection.Id;

            return clone;
        }

        return null;
    }

    private static BaseInstrument ToBinanceInstrument(BinanceInstrument source, ConnectionBase connection)
    {
        // The provider type is mapped through the manager's TypeConvertTable; a value missing from
        // the table falls back to its own ToString text. The KucoinInstrument and
        // HyperliquidInstrument mappings below follow the same pattern.
        var type = BinanceInstrumentManager.TypeConvertTable.ContainsKey(source.Type)
            ? BinanceInstrumentManager.TypeConvertTable[source.Type]
            : source.Type.ToString();

        // Description becomes "Base/Quote", so BaseAsset "ETH" and QuoteAsset "USDT" give
        // "ETH/USDT"; if either asset is blank, the bare Symbol is used. Multiplier is fixed at
        // 1.0. TickSize is formatted with the invariant culture, so 0.01 becomes "0.01" even under
        // a locale that uses a comma for decimals.
        return new BaseInstrument()
        {
            Symbol = source.Symbol,
            LocalSymbol = source.Symbol,
            ConnectionId = connection.Id,
            Description = string.IsNullOrWhiteSpace(source.BaseAsset) || string.IsNullOrWhiteSpace(source.QuoteAsset)
                ? source.Symbol
                : $"{source.BaseAsset}/{source.QuoteAsset}",
            Currency = source.QuoteAsset,
            Exchanges = source.Type.ToString(),
            Type = type,
            DpId = source.Symbol,
            Multiplier = 1.0,
            PriceIncrements = source.TickSize.ToString(CultureInfo.InvariantCulture),
            ProviderData = Serialize(source),
        };
    }

    /// <summary>
    /// Symbol is the display symbol from GetDisplaySymbol, while LocalSymbol and DpId keep the raw
    /// source.Symbol. Product and the description use asset names with "XBT" shown as "BTC", but
    /// Currency keeps the raw QuoteAsset.
    /// </summary>
    private static BaseInstrument ToKucoinInstrument(KucoinInstrument source, ConnectionBase connection)
    {
        var type = KucoinInstrumentManager.TypeConvertTable.ContainsKey(source.Type)
            ? KucoinInstrumentManager.TypeConvertTable[source.Type]
            : source.Type.ToString();

        var displayBase = GetKucoinDisplayAsset(source.BaseAsset);
        var displayQuote = GetKucoinDisplayAsset(source.QuoteAsset);
        var displayDescription = GetKucoinDescription(source, displayBase, displayQuote);

        var instrument = new BaseInstrument()
        {
            Symbol = KucoinInstrumentManager.GetDisplaySymbol(source, source.Symbol),
            LocalSymbol = source.Symbol,
            ConnectionId = connection.Id,
            Description = displayDescription,
            Currency = source.QuoteAsset,
            Exchanges = source.Type.ToString(),
            Type = type,
            DpId = source.Symbol,
            Multiplier = source.Multiplier,
            Product = displayBase,
            PriceIncrements = source.TickSize.ToString(CultureInfo.InvariantCulture),
            ProviderData = Serialize(source),
        };

        // The filled instrument is passed through NormalizeInstrumentForDisplay, and whatever that
        // call returns is the result.
        return KucoinInstrumentManager.NormalizeInstrumentForDisplay(instrument);
    }

    private static string GetKucoinDisplayAsset(string? asset)
    {
        // The match ignores case, so both "xbt" and "XBT" become "BTC"; any other value, including
        // null, is returned unchanged.
        return string.Equals(asset, "XBT", StringComparison.OrdinalIgnoreCase) ? "BTC" : asset;
    }

    /// <summary>
    /// Uses "Base/Quote" from the display assets when both are non-blank, and otherwise falls back
    /// to source.Description. For an XBT base with a symbol, the kind and the raw symbol are
    /// appended, e.g. "BTC/USD Perpetual (XBTUSDM)". If the text is still blank, the symbol is
    /// used.
    /// </summary>
    private static string? GetKucoinDescription(KucoinInstrument source, string? displayBase, string? displayQuote)
    {
        var baseText = !string.IsNullOrWhiteSpace(displayBase) && !string.IsNullOrWhiteSpace(displayQuote)
            ? $"{displayBase}/{displayQuote}"
            : source.Description;

        // The test is on the raw BaseAsset, so only XBT-based instruments get the
        // Perpetual/Delivery suffix.
        if (string.Equals(source.BaseAsset, "XBT", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(source.Symbol))
        {
            var kind = IsKucoinPerpetualSymbol(source.Symbol) ? "Perpetual" : "Delivery";
            return $"{baseText} {kind} ({source.Symbol})";
        }

        return string.IsNullOrWhiteSpace(baseText) ? source.Symbol : baseText;
    }

    private static bool IsKucoinPerpetualSymbol(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            return false;

        // Three suffixes are checked because "USDTM" and "USDCM" do not end with "USDM". Any other
        // ending makes the caller label the instrument "Delivery".
        return symbol.EndsWith("USDTM", StringComparison.OrdinalIgnoreCase) ||
               symbol.EndsWith("USDCM", StringComparison.OrdinalIgnoreCase) ||
               symbol.EndsWith("USDM", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Description comes straight from the source, and Product is the symbol. Unlike the
    /// BinanceInstrument mapping, Multiplier is taken from the source.
    /// </summary>
    private static BaseInstrument ToHyperliquidInstrument(HyperliquidInstrument source, ConnectionBase connection)
    {
        var type = HyperliquidInstrumentManager.TypeConvertTable.ContainsKey(source.Type)
            ? HyperliquidInstrumentManager.TypeConvertTable[source.Type]
            : source.Type.ToString();

        return new BaseInstrument()
        {
            Symbol = source.Symbol,
            LocalSymbol = source.Symbol,
            ConnectionId = connection.Id,
            Description = source.Description,
            Currency = source.QuoteAsset,
            Exchanges = source.Type.ToString(),
            Type = type,
            Product = source.Symbol,
            DpId = source.Symbol,
            Multiplier = source.Multiplier,
            PriceIncrements = source.TickSize.ToString(CultureInfo.InvariantCulture),
            ProviderData = Serialize(source),
        };
    }

    private static BaseInstrument ToRithmicInstrument(RithmicInstrument source, ConnectionBase connection)
    {
        // A null Symbol becomes an empty string, so the LocalSymbol, Description and DpId
        // fallbacks below never receive null.
        var symbol = source.Symbol ?? string.Empty;
        // The singular Exchange field is preferred; Exchanges is used only when Exchange is blank.
        var exchange = !string.IsNullOrWhiteSpace(source.Exchange) ? source.Exchange : source.Exchanges;
        // Falls back in three steps: the source's own PriceIncrements text; then a positive
        // TickSize in invariant format (0.25 gives "0.25"); then "0.01" when TickSize is zero or
        // negative.
        var priceIncrements = !string.IsNullOrWhiteSpace(source.PriceIncrements)
            ? source.PriceIncrements
            : source.TickSize > 0 ? source.TickSize.ToString(CultureInfo.InvariantCulture) : "0.01";

        // Blank Name, Description and DpId fall back to the symbol. A blank Type defaults to
        // "Future", the name of that InstrumentType member. Of the mappings here, only this one
        // carries over TradingHours.
        return new BaseInstrument()
        {
            Symbol = symbol,
            LocalSymbol = string.IsNullOrWhiteSpace(source.Name) ? symbol : source.Name,
            ConnectionId = connection.Id,
            Description = string.IsNullOrWhiteSpace(source.Description) ? symbol : source.Description,
            Currency = source.Currency,
            Exchanges = exchange,
            Type = string.IsNullOrWhiteSpace(source.Type) ? nameof(Definitions.InstrumentType.Future) : source.Type,
            Product = source.Product,
            DpId = string.IsNullOrWhiteSpace(source.DpId) ? symbol : source.DpId,
            Multiplier = source.Multiplier,
            PriceIncrements = priceIncrements,
            TradingHours = source.TradingHours,
            ProviderData = Serialize(source),
        };
    }

    /// <summary>
    /// Produces the XML text kept in ProviderData. The serializer is built for the compile-time T,
    /// which at each call here is the concrete provider class. Null input, or any exception during
    /// serialization, gives an empty string instead of throwing.
    /// </summary>
    private static string Serialize<T>(T source)
    {
        if (source == null)
            return string.Empty;

        try
        {
            var serializer = new XmlSerializer(typeof(T));
            using var sw = new StringWriter();
            using var writer = XmlWriter.Create(sw);

            var ns = new XmlSerializerNamespaces();
            // Mapping an empty prefix to an empty namespace stops XmlSerializer from adding its
            // default xsi and xsd namespace declarations to the root element.
            ns.Add(string.Empty, string.Empty);
            serializer.Serialize(writer, source, ns);
            return sw.ToString();
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
