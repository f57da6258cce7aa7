/*
 * Keeps a thread-safe catalog of trading rules for KuCoin spot and futures instruments, keyed
 * case-insensitively by market type plus trimmed symbol. Rules always come from the static
 * CreateRules, which turns raw instrument values into positive decimals, picks fallbacks and
 * builds either spot or futures rules. Instances are filled through Upsert or UpsertRange and read
 * through TryGet or GetSnapshot. TryCreateRules is a separate static path: it rebuilds a
 * KucoinInstrument from an instrument's XML provider data and then runs it through CreateRules,
 * without touching any catalog.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Xml.Linq;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Kucoin.Enums;

namespace GalteVan.Core.DataProviders.Kucoin
{
    public sealed class KucoinInstrumentCatalog
    {
        /// <summary>
        /// Keys come from BuildKey, e.g. "Spot:BTC-USDT"; the ignore-case comparer makes
        /// "spot:btc-usdt" the same entry, so symbols differing only in case overwrite each other.
        /// </summary>
        private readonly ConcurrentDictionary<string, KucoinInstrumentRules> _rulesByKey =
            new(StringComparer.OrdinalIgnoreCase);

        public int Count => _rulesByKey.Count;

        /// <summary>
        /// Validates before building, so a null or blank symbol never reaches the dictionary; an
        /// existing entry with the same key is replaced (last write wins) and the newly built rules
        /// are returned.
        /// </summary>
        public KucoinInstrumentRules Upsert(KucoinInstrument instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException(nameof(instrument));
            }

            if (string.IsNullOrWhiteSpace(instrument.Symbol))
            {
                throw new ArgumentException("KuCoin instrument symbol is required.", nameof(instrument));
            }

            KucoinInstrumentRules rules = CreateRules(instrument);
            _rulesByKey[BuildKey(instrument.Type, instrument.Symbol)] = rules;
            return rules;
        }

        /// <summary>
        /// A null sequence is a no-op and null elements are skipped, but a blank symbol still
        /// throws from Upsert; instruments stored before that element stay stored.
        /// </summary>
        public void UpsertRange(IEnumerable<KucoinInstrument> instruments)
        {
            if (instruments == null)
            {
                return;
            }

            foreach (KucoinInstrument instrument in instruments.Where(instrument => instrument != null))
            {
                Upsert(instrument);
            }
        }

        /// <summary>
        /// Blank symbols short-circuit to false with rules left null; otherwise the lookup uses the
        /// same trimmed key form as Upsert, so " BTC-USDT " finds "BTC-USDT".
        /// </summary>
        public bool TryGet(
            KucoinMarketType marketType,
            string symbol,
            out KucoinInstrumentRules rules)
        {
            rules = null;
            return !string.IsNullOrWhiteSpace(symbol)
                && _rulesByKey.TryGetValue(BuildKey(marketType, symbol), out rules);
        }

        /// <summary>
        /// Returns a new list ordered by market type, then by symbol ignoring case, so later
        /// upserts or removals do not change a list already handed out.
        /// </summary>
        public IReadOnlyList<KucoinInstrumentRules> GetSnapshot()
        {
            return _rulesByKey.Values
                .OrderBy(rules => rules.MarketType)
                .ThenBy(rules => rules.Symbol, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns false for a blank symbol or when no entry exists under that key.
        /// </summary>
        public bool Remove(KucoinMarketType marketType, string symbol)
        {
            return !string.IsNullOrWhiteSpace(symbol)
                && _rulesByKey.TryRemove(BuildKey(marketType, symbol), out _);
        }

        public void Clear()
        {
            _rulesByKey.Clear();
        }

        /// <summary>
        /// Symbol is trimmed but not validated here, so a direct call with a null symbol yields
        /// rules with a null Symbol. Any market type other than Spot falls into the futures branch.
        /// </summary>
        public static KucoinInstrumentRules CreateRules(KucoinInstrument instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException(nameof(instrument));
            }

            // Non-positive, NaN or infinite raw values become 0 through ToPositiveDecimal, so a
            // zero in the rules means unknown or absent rather than a real limit.
            decimal multiplier = ToPositiveDecimal(instrument.Multiplier);
            // Leverage below 1 is raised to 1, e.g. a raw 0 or -5 becomes 1.
            int maxLeverage = Math.Max(1, instrument.MaxLeverage);
            // PriceIncrement wins when positive; e.g. PriceIncrement 0 and TickSize 0.01 gives
            // 0.01.
            decimal priceIncrement = FirstPositive(instrument.PriceIncrement, instrument.TickSize);
            bool isTradingEnabled = IsTradingStatus(instrument.Status);

            switch (instrument.Type)
            {
                case KucoinMarketType.Spot:
                    // BaseIncrement is preferred over LotSize, and the same value fills both
                    // QuantityIncrement and BaseIncrement.
                    decimal spotQuantityIncrement = FirstPositive(instrument.BaseIncrement, instrument.LotSize);
                    // Spot rules replace a missing multiplier with 1 and take MinFunds from
                    // MinFunds, falling back to Notional when MinFunds is not positive.
                    return new KucoinSpotInstrumentRules
                    {
                        MarketType = instrument.Type,
                        Symbol = instrument.Symbol?.Trim(),
                        Status = instrument.Status,
                        BaseAsset = instrument.BaseAsset,
                        QuoteAsset = instrument.QuoteAsset,
                        IsTradingEnabled = isTradingEnabled,
                        PriceIncrement = priceIncrement,
                        QuantityIncrement = spotQuantityIncrement,
                        Multiplier = multiplier > 0m ? multiplier : 1m,
                        MaxLeverage = maxLeverage,
                        BaseMinSize = ToPositiveDecimal(instrument.BaseMinSize),
                        BaseMaxSize = ToPositiveDecimal(instrument.BaseMaxSize),
                        BaseIncrement = spotQuantityIncrement,
                        QuoteIncrement = ToPositiveDecimal(instrument.QuoteIncrement),
                        MinFunds = FirstPositive(instrument.MinFunds, instrument.Notional)
                    };

                default:
                    // Futures take their quantity step only from LotSize, with no fallback, and
                    // the same value fills QuantityIncrement and LotSize.
                    decimal futuresQuantityIncrement = ToPositiveDecimal(instrument.LotSize);
                    // Unlike spot, the futures multiplier stays 0 when absent, and Notional feeds
                    // MinRiskLimit instead of a minimum-funds value.
                    return new KucoinFuturesInstrumentRules
                    {
                        MarketType = instrument.Type,
                        Symbol = instrument.Symbol?.Trim(),
                        Status = instrument.Status,
                        BaseAsset = instrument.BaseAsset,
                        QuoteAsset = instrument.QuoteAsset,
                        IsTradingEnabled = isTradingEnabled,
                        PriceIncrement = priceIncrement,
                        QuantityIncrement = futuresQuantityIncrement,
                        Multiplier = multiplier,
                        MaxLeverage = maxLeverage,
                        LotSize = futuresQuantityIncrement,
                        MaxOrderQuantity = ToPositiveDecimal(instrument.MaxOrderQty),
                        MarketMaxOrderQuantity = ToPositiveDecimal(instrument.MarketMaxOrderQty),
                        MaxPrice = ToPositiveDecimal(instrument.MaxPrice),
                        MinRiskLimit = ToPositiveDecimal(instrument.Notional),
                        MaxRiskLimit = ToPositiveDecimal(instrument.MaxRiskLimit),
                        RiskStep = ToPositiveDecimal(instrument.RiskStep),
                        InitialMarginRate = ToPositiveDecimal(instrument.InitialMarginRate),
                        MaintenanceMarginRate = ToPositiveDecimal(instrument.MaintenanceMarginRate)
                    };
            }
        }

        /// <summary>
        /// Returns false, with rules null, when the provider data is not a KucoinInstrument XML
        /// document, when its symbol contradicts the instrument's own symbol, or when no market
        /// type can be resolved. A null instrument is safe to pass because its provider data is
        /// then null and the first check fails.
        /// </summary>
        public static bool TryCreateRules(
            Model.Model.Instrument instrument,
            out KucoinInstrumentRules rules)
        {
            rules = null;

            string providerData = instrument?.ProviderData;
            if (!IsKucoinProviderPayload(providerData))
            {
                return false;
            }

            // Each field below is looked up under both a PascalCase and a camelCase key.
            IReadOnlyDictionary<string, string> fields = InstrumentMetadataReader.Read(null, providerData);
            string providerSymbol = InstrumentMetadataReader.GetFirst(fields, "Symbol", "symbol")?.Trim();
            // DpId is preferred over LocalSymbol as the instrument's own symbol.
            string instrumentSymbol = FirstNonEmpty(instrument.DpId, instrument.LocalSymbol)?.Trim();
            // Both symbols must agree, ignoring case, when both are present; if only one is
            // present it is used without comparison.
            if (!string.IsNullOrWhiteSpace(providerSymbol)
                && !string.IsNullOrWhiteSpace(instrumentSymbol)
                && !string.Equals(providerSymbol, instrumentSymbol, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The provider symbol takes priority, so it is also what suffix-based market detection
            // sees.
            string symbol = FirstNonEmpty(providerSymbol, instrumentSymbol);
            if (string.IsNullOrWhiteSpace(symbol)
                || !TryResolveMarketType(fields, instrument, symbol, out KucoinMarketType marketType))
            {
                return false;
            }

            KucoinInstrument storedInstrument = new KucoinInstrument
            {
                Type = marketType,
                Symbol = symbol,
                ConnectionId = instrument.ConnectionId,
                BaseAsset = InstrumentMetadataReader.GetFirst(
                    fields,
                    "BaseAsset",
                    "baseAsset",
                    "BaseCurrency",
                    "baseCurrency"),
                QuoteAsset = InstrumentMetadataReader.GetFirst(
                    fields,
                    "QuoteAsset",
                    "quoteAsset",
                    "QuoteCurrency",
                    "quoteCurrency"),
                Market = InstrumentMetadataReader.GetFirst(fields, "Market", "market"),
                Status = InstrumentMetadataReader.GetFirst(fields, "Status", "status"),
                Description = InstrumentMetadataReader.GetFirst(fields, "Description", "description"),
                TickSize = ParseDouble(
                    InstrumentMetadataReader.GetFirst(fields, "TickSize", "tickSize"),
                    instrument.PriceIncrements),
                LotSize = ParseDouble(InstrumentMetadataReader.GetFirst(fields, "LotSize", "lotSize")),
                Notional = ParseDouble(InstrumentMetadataReader.GetFirst(fields, "Notional", "notional")),
                BaseMinSize = ParseDouble(InstrumentMetadataReader.GetFirst(fields, "BaseMinSize", "baseMinSize")),
                BaseMaxSize = ParseDouble(InstrumentMetadataReader.GetFirst(fields, "BaseMaxSize", "baseMaxSize")),
                BaseIncrement = ParseDouble(
                    InstrumentMetadataReader.GetFirst(fields, "BaseIncrement", "baseIncrement")),
                QuoteIncrement = ParseDouble(
                    InstrumentMetadataReader.GetFirst(fields, "QuoteIncrement", "quoteIncrement")),
                PriceIncrement = ParseDouble(
                    InstrumentMetadataReader.GetFirst(fields, "PriceIncrement", "priceIncrement")),
                MinFunds = ParseDouble(
                    InstrumentMetadataReader.GetFirst(fields, "MinFunds", "minFunds")),
                MaxOrderQty = ParseDouble(
                    InstrumentMetadataReader.GetFirst(fields, "MaxOrderQty", "maxOrderQty")),
                MarketMaxOrderQty = ParseDouble(
                    InstrumentMetadataReader.GetFirst(fields, "MarketMaxOrderQty", "marketMaxOrderQty")),
                MaxPrice = ParseDouble(
                    InstrumentMetadataReader.GetFirst(fields, "MaxPrice", "maxPrice")),
                Multiplier = ParseDouble(
                    InstrumentMetadataReader.GetFirst(fields, "Multiplier", "multiplier"),
                    instrument.Multiplier?.ToString(CultureInfo.InvariantCulture)),
                MaxLeverage = Math.Max(1, ParseInt(
                    InstrumentMetadataReader.GetFirst(fields, "MaxLeverage", "maxLeverage"))),
                MaxRiskLimit = ParseDouble(
                    InstrumentMetadataReader.GetFirst(fields, "MaxRiskLimit", "maxRiskLimit")),
                RiskStep = ParseDouble(
                    InstrumentMetadataReader.GetFirst(fields, "RiskStep", "riskStep")),
                InitialMarginRate = ParseDouble(
                    InstrumentMetadataReader.GetFirst(fields, "InitialMarginRate", "initialMarginRate")),
                MaintenanceMarginRate = ParseDouble(
                    InstrumentMetadataReader.GetFirst(fields, "MaintenanceMarginRate", "maintenanceMarginRate")),
                MakerFeeRate = ParseSignedDouble(
                    InstrumentMetadataReader.GetFirst(fields, "MakerFeeRate", "makerFeeRate")),
                TakerFeeRate = ParseSignedDouble(
                    InstrumentMetadataReader.GetFirst(fields, "TakerFeeRate", "takerFeeRate")),
                FeeRateSource = InstrumentMetadataReader.GetFirst(fields, "FeeRateSource", "feeRateSource")
            };

            // The rebuilt instrument goes through the same CreateRules as Upsert, so both paths
            // apply identical fallbacks and clamping.
            rules = CreateRules(storedInstrument);
            return true;
        }

        /// <summary>
        /// Trimming here, after the symbol check in each caller, keeps padded and unpadded symbols
        /// on one key; the enum name forms the prefix.
        /// </summary>
        private static string BuildKey(KucoinMarketType marketType, string symbol)
        {
            return $"{marketType}:{symbol?.Trim()}";
        }

        /// <summary>
        /// Malformed XML makes XDocument.Parse throw, which is caught and treated as not a KuCoin
        /// payload. LocalName ignores any XML namespace, and the root name is compared with
        /// "KucoinInstrument" ignoring case.
        /// </summary>
        private static bool IsKucoinProviderPayload(string providerData)
        {
            if (string.IsNullOrWhiteSpace(providerData))
            {
                return false;
            }

            try
            {
                return string.Equals(
                    XDocument.Parse(providerData).Root?.Name.LocalName,
                    nameof(KucoinInstrument),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static bool TryResolveMarketType(
            IReadOnlyDictionary<string, string> fields,
            Model.Model.Instrument instrument,
            string providerSymbol,
            out KucoinMarketType marketType)
        {
            string explicitType = InstrumentMetadataReader.GetFirst(fields, "Type", "type");
            // Only the first non-blank source is examined, so an explicit Type of "MARGIN" hides
            // the instrument's Type and Exchanges and sends resolution straight to the symbol
            // suffix.
            string contractType = FirstNonEmpty(explicitType, instrument.Type, instrument.Exchanges);
            if (!string.IsNullOrWhiteSpace(contractType))
            {
                // SPOT is tested first, so a value containing both SPOT and FUTURE resolves to
                // Spot.
                if (contractType.IndexOf("SPOT", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    marketType = KucoinMarketType.Spot;
                    return true;
                }

                if (contractType.IndexOf("FUTURE", StringComparison.OrdinalIgnoreCase) >= 0
                    || contractType.IndexOf("PERPETUAL", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    marketType = KucoinMarketType.Futures;
                    return true;
                }
            }

            // Three suffixes are needed because "USDTM" does not end in "USDM"; e.g. "XBTUSDTM"
            // and "XBTUSDM" both map to Futures, while "BTC-USDT" matches none.
            if (providerSymbol.EndsWith("USDTM", StringComparison.OrdinalIgnoreCase)
                || providerSymbol.EndsWith("USDCM", StringComparison.OrdinalIgnoreCase)
                || providerSymbol.EndsWith("USDM", StringComparison.OrdinalIgnoreCase))
            {
                marketType = KucoinMarketType.Futures;
                return true;
            }

            // The out value is only a placeholder here; returning false makes TryCreateRules
            // reject the instrument.
            marketType = KucoinMarketType.Spot;
            return false;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// Returns the first value that parses invariantly as a finite number of at least zero,
        /// skipping later ones; e.g. ("-1", "0.5") gives 0.5, "1e-4" gives 0.0001, "1,000" is
        /// skipped because thousands separators are not allowed, and all failures give 0.
        /// </summary>
        private static double ParseDouble(params string[] values)
        {
            if (values == null)
            {
                return 0d;
            }

            foreach (string value in values)
            {
                if (double.TryParse(
                    value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double parsed)
                    && double.IsFinite(parsed)
                    && parsed >= 0d)
                {
                    return parsed;
                }
            }

            return 0d;
        }

        /// <summary>
        /// Like ParseDouble but for a single value and keeping negatives; NaN, infinity or
        /// unparseable text become 0.
        /// </summary>
        private static double ParseSignedDouble(string value)
        {
            return double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double parsed)
                && double.IsFinite(parsed)
                ? parsed
                : 0d;
        }

        /// <summary>
        /// The fallback is 1 rather than 0, so a missing leverage field reads as 1; parsed
        /// negatives are returned as-is and clamped by the caller.
        /// </summary>
        private static int ParseInt(string value)
        {
            return int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int parsed) ? parsed : 1;
        }

        /// <summary>
        /// E.g. (0, 0.001) gives 0.001, and (-2, 0) gives 0.
        /// </summary>
        private static decimal FirstPositive(double primary, double fallback)
        {
            decimal converted = ToPositiveDecimal(primary);
            return converted > 0m ? converted : ToPositiveDecimal(fallback);
        }

        /// <summary>
        /// Doubles larger than decimal can hold make Convert.ToDecimal throw OverflowException;
        /// that case is mapped to 0 like any other unusable value.
        /// </summary>
        private static decimal ToPositiveDecimal(double value)
        {
            if (!double.IsFinite(value) || value <= 0d)
            {
                return 0m;
            }

            try
            {
                return Convert.ToDecimal(value);
            }
            catch (OverflowException)
            {
                return 0m;
            }
        }

        /// <summary>
        /// Status is trimmed and matched ignoring case against five words; e.g. " open " is
        /// trading, while "Closed", null or blank are not.
        /// </summary>
        private static bool IsTradingStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }

            string normalized = status.Trim();
            return normalized.Equals("TRADING", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("OPEN", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("ACTIVE", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("ENABLED", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
        }
    }
}
