/*
 * Unit tests for the market helpers: exchange fee estimation, futures contract specs, instrument
 * trading metadata, open-position PnL net of fees, OCO fill-protection slicing, backtest margin
 * policy and the adaptive opening-range target engine. Each test builds plain Instrument, Position
 * or Order objects, with provider fields written as XML the way the instrument managers store
 * them. It then calls a static helper or a fresh tracker directly, so no test shares state with
 * another. The worked numbers in the assertions are the specification. A notional fee is quantity
 * times price times point value times rate; on some futures connections the fee is instead a flat
 * amount per contract.
 */
using GalteVan.Core;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Core.MarketAnalysis;
using GalteVan.Model.Model;

namespace GalteVan.Tests
{
    /// <summary>
    /// Instruments as the instrument managers store them: the provider instrument serialized as XML
    /// in ProviderData.
    /// </summary>
    internal static class MarketInstruments
    {
        /// <summary>
        /// Builds a bare instrument with only the fields the helpers read; anything not passed
        /// stays null, which lets tests check the fallbacks.
        /// </summary>
        public static Instrument Create(string symbol, string? providerData = null, string? type = null, double? multiplier = null, string? priceIncrements = null)
            => new() { Symbol = symbol, ProviderData = providerData, Type = type, Multiplier = multiplier, PriceIncrements = priceIncrements };

        /// <summary>
        /// Renders the provider payload as a flat XML element with one child per field. Values are
        /// formatted with the invariant culture so 0.0002 is never written with a comma decimal
        /// separator on another locale. Nothing is escaped, so field values must not contain XML
        /// markup.
        /// </summary>
        public static string Xml(string root, params (string Name, object Value)[] fields)
            => $"<{root}>" + string.Concat(fields.Select(f => $"<{f.Name}>{Convert.ToString(f.Value, System.Globalization.CultureInfo.InvariantCulture)}</{f.Name}>")) + $"</{root}>";
    }

    /// <summary>
    /// Fee rates come from the instrument's provider XML, from built-in defaults for one provider,
    /// or from a per-contract table for a few futures connections. The tests check which source
    /// wins.
    /// </summary>
    public class ExchangeFeeScheduleTests
    {
        /// <summary>
        /// Maker rate 0.0002 and taker rate 0.0005, shared by every test in the class; none of them
        /// mutates it.
        /// </summary>
        private static readonly Instrument BinanceEth = MarketInstruments.Create("ETHUSDT",
            MarketInstruments.Xml("BinanceInstrument", ("MakerFeeRate", 0.0002), ("TakerFeeRate", 0.0005)));

        /// <summary>
        /// The order type picks the rate: only Limit orders are charged the maker rate.
        /// </summary>
        [Fact]
        public void EstimateOrderFee_ChargesMakerRateForLimitsTakerRateOtherwise_AndPerContractOnRithmic()
        {
            // 2 contracts * 3000 * multiplier 1 * maker 0.0002 = 1.2.
            Assert.Equal(1.2, ExchangeFeeSchedule.EstimateOrderFee(BinanceEth, "BinanceConnection", OrderType.Limit, 2, 3000, 1), 9);
            // A sell quantity of -2 is charged on its size: 2 * 3000 * 1 * taker 0.0005 = 3.0, so
            // the sign of the quantity never lowers the fee.
            Assert.Equal(3.0, ExchangeFeeSchedule.EstimateOrderFee(BinanceEth, "BinanceConnection", OrderType.Market, -2, 3000, 1), 9);

            // No provider XML and so no rates; the fee on the next line comes only from the
            // per-contract table.
            var es = MarketInstruments.Create("ESZ4");
            // 3 contracts at a flat 2.09 each gives 6.27. Price 5000 and multiplier 50 play no
            // part, and the sell sign is ignored.
            Assert.Equal(6.27, ExchangeFeeSchedule.EstimateOrderFee(es, "RithmicConnection", OrderType.Market, -3, 5000, 50), 9);
            // Also a per-contract fee, 1.83 / 3 = 0.61 per contract, and it is the same for a
            // Limit order, so the table ignores the maker/taker split.
            Assert.Equal(1.83, ExchangeFeeSchedule.EstimateOrderFee(MarketInstruments.Create("MNQH5"), "Bulenox", OrderType.Limit, 3, 20000, 2), 9);
        }

        /// <summary>
        /// With no rates in the provider data, the built-in Hyperliquid maker and taker defaults
        /// apply. A rate the instrument does carry always wins over the default.
        /// </summary>
        [Fact]
        public void EstimateOrderFee_HyperliquidDefaultsFillOnlyMissingRates()
        {
            // No provider data at all: both defaults apply.
            var btc = MarketInstruments.Create("BTC");
            // 13.5 / (0.5 * 60000 * 1) implies a default taker rate of 0.00045 for a market order.
            Assert.Equal(13.5, ExchangeFeeSchedule.EstimateOrderFee(btc, "HyperliquidConnection", OrderType.Market, 0.5, 60000, 1), 9);
            // 4.5 / 30000 implies a default maker rate of 0.00015 for a limit order.
            Assert.Equal(4.5, ExchangeFeeSchedule.EstimateOrderFee(btc, "HyperliquidConnection", OrderType.Limit, 0.5, 60000, 1), 9);

            // Only the maker rate is present. The provider is recognised from the XML root, since
            // the next lines pass a null connection name.
            var ownMaker = MarketInstruments.Create("ETH", MarketInstruments.Xml("HyperliquidInstrument", ("MakerFeeRate", 0.0001)));
            // The instrument's own maker rate is used, not the default.
            Assert.Equal(0.0001, ExchangeFeeSchedule.ResolveFeeRate(ownMaker, (string?)null, OrderType.Limit), 12);
            // The missing taker rate is filled with the default constant, so defaults are applied
            // per rate, not all or nothing.
            Assert.Equal(ExchangeFeeSchedule.HyperliquidTakerRate, ExchangeFeeSchedule.ResolveFeeRate(ownMaker, (string?)null, OrderType.Market), 12);
        }

        /// <summary>
        /// The per-contract table applies only to contracts it lists and only on the connections it
        /// covers. Everywhere else the fee is computed from notional and the instrument's rates.
        /// </summary>
        [Fact]
        public void EstimateOrderFee_FallsBackToNotionalWhereThePerContractTableDoesNotApply()
        {
            // Carries a taker rate, so the notional fallback has something to charge.
            var nkdWithRates = MarketInstruments.Create("NKDZ4", MarketInstruments.Xml("RithmicInstrument", ("TakerFeeRate", 0.0001)));
            // NKD is a known contract but not in the Rithmic/Bulenox table: 2 * 38000 * 5 * 0.0001.
            Assert.False(ExchangeFeeSchedule.TryResolveFixedFeePerContract(nkdWithRates, "RithmicConnection", out _));
            // The multiplier argument is 0, yet the fee uses 5. The point value therefore comes
            // from the contract specs for the NKD root rather than from the caller.
            Assert.Equal(38.0, ExchangeFeeSchedule.EstimateOrderFee(nkdWithRates, "RithmicConnection", OrderType.Market, 2, 38000, 0), 9);

            // Other connections never use the table, even for ES; without rates the fee is 0.
            Assert.False(ExchangeFeeSchedule.TryResolveFixedFeePerContract(MarketInstruments.Create("ESZ4"), "CQGConnection", out _));
            // A CQG connection never uses the table, and with no rates the result is 0 rather than
            // an exception.
            Assert.Equal(0, ExchangeFeeSchedule.EstimateOrderFee(MarketInstruments.Create("ESZ4"), "CQGConnection", OrderType.Market, 1, 5000, 50));
            // Zero quantity gives a zero fee.
            Assert.Equal(0, ExchangeFeeSchedule.EstimateOrderFee(BinanceEth, "BinanceConnection", OrderType.Market, 0, 3000, 1));
            // A NaN price gives 0, not NaN, so callers summing fees are never poisoned by a
            // missing price.
            Assert.Equal(0, ExchangeFeeSchedule.EstimateOrderFee(BinanceEth, "BinanceConnection", OrderType.Market, 1, double.NaN, 1));
        }
    }

    /// <summary>
    /// The contract-spec table maps a futures symbol to its root and that root's point value and
    /// tick size. ApplyToInstrument overwrites an instrument's fields with them.
    /// </summary>
    public class FuturesContractSpecsTests
    {
        /// <summary>
        /// Shows that spec values replace wrong stored values instead of only filling gaps.
        /// </summary>
        [Fact]
        public void ApplyToInstrument_CorrectsMultiplierAndPriceIncrementsFromTheContractRoot()
        {
            // Wrong on purpose: multiplier 50 and tick 0.01 belong to other contracts, and the
            // ".CME" suffix must not stop root matching.
            var mes = MarketInstruments.Create("MESZ4.CME", multiplier: 50, priceIncrements: "0.01");

            // Mutates the instrument in place; nothing is returned.
            FuturesContractSpecs.ApplyToInstrument(mes);

            // The micro root resolves first, so the micro point value 5 replaces the stored 50.
            Assert.Equal(5, mes.Multiplier);
            // The tick is written back as text in the invariant form "0.25".
            Assert.Equal("0.25", mes.PriceIncrements);
        }

        /// <summary>
        /// Shows that tick text which already matches is kept as is, and that unrecognised symbols
        /// are not changed.
        /// </summary>
        [Fact]
        public void ApplyToInstrument_KeepsAMatchingTickText_AndLeavesUnknownSymbolsAlone()
        {
            // A null multiplier is filled in. The increments text starts with 0.250, which equals
            // the 0.25 spec tick as a number.
            var es = MarketInstruments.Create("ESH5", multiplier: null, priceIncrements: "0.250;0.5");
            FuturesContractSpecs.ApplyToInstrument(es);
            Assert.Equal(50, es.Multiplier);
            // Kept verbatim, trailing zero and second increment included, because its first tick
            // already matches the spec.
            Assert.Equal("0.250;0.5", es.PriceIncrements);

            // "ESP" starts with the ES root, but P is not accepted as a contract suffix, so the
            // symbol stays unknown.
            var unknown = MarketInstruments.Create("ESP", multiplier: 3, priceIncrements: "0.1");
            FuturesContractSpecs.ApplyToInstrument(unknown);
            // The multiplier and tick stay exactly as stored.
            Assert.Equal((3d, "0.1"), (unknown.Multiplier!.Value, unknown.PriceIncrements));
        }

        /// <summary>
        /// Matching is case-insensitive and takes the longest known root. "MESZ4" therefore
        /// resolves to MES, not ES, and "M6EH5" to M6E, not 6E. A bare root, a month code alone, a
        /// spaced date form and delayed-feed suffixes are all accepted.
        /// </summary>
        [Theory]
        [InlineData("MESZ4", "MES")]
        [InlineData("ESZ4", "ES")]
        [InlineData("M6EH5", "M6E")]
        [InlineData("6EH5", "6E")]
        [InlineData("ESX", "ES")]
        [InlineData("es 03-25", "ES")]
        [InlineData("NQH5.CME-DELAYED", "NQ")]
        [InlineData("GCZ4 DELAYED", "GC")]
        [InlineData("CL", "CL")]
        public void TryResolve_MatchesTheLongestRootFollowedByAContractSuffix(string symbol, string root)
        {
            // A successful match always yields a non-null spec.
            Assert.True(FuturesContractSpecs.TryResolve(symbol, out var spec));
            Assert.Equal(root, spec!.Root);
        }

        /// <summary>
        /// An unknown suffix, a non-futures symbol, an empty string and null all return false
        /// without throwing.
        /// </summary>
        [Theory]
        [InlineData("ESP")]
        [InlineData("BTCUSDT")]
        [InlineData("")]
        [InlineData(null)]
        public void TryResolve_RejectsSymbolsWithoutAKnownRoot(string? symbol)
        {
            Assert.False(FuturesContractSpecs.TryResolve(symbol, out _));
        }

        /// <summary>
        /// The fields are tried in the order Symbol, LocalSymbol, DpId, Product. The first one that
        /// resolves wins.
        /// </summary>
        [Fact]
        public void Resolve_TriesSymbolLocalSymbolDpIdAndProductInOrder_AndFallsBackWhenUnknown()
        {
            // Symbol is free text and LocalSymbol "ESP" is rejected, so DpId decides, and Product
            // "GC" is never reached.
            var instrument = new Instrument { Symbol = "Nasdaq front month", LocalSymbol = "ESP", DpId = "NQH5", Product = "GC" };
            Assert.True(FuturesContractSpecs.TryResolveRoot(instrument, out var root));
            Assert.Equal("NQ", root);
            // The point value 20 and tick 0.25 are the NQ spec values.
            Assert.Equal(20, FuturesContractSpecs.ResolvePointValue(instrument));
            Assert.Equal(0.25, FuturesContractSpecs.ResolveTickSize(instrument));
            Assert.True(FuturesContractSpecs.TryResolve(instrument, out var spec));
            // Tick value is point value times tick size: 20 * 0.25 = 5.
            Assert.Equal(5, spec!.TickValue);

            // An unknown symbol, used to exercise the caller-supplied fallbacks.
            var unknown = new Instrument { Symbol = "BTCUSDT" };
            // The fallback point value is returned when it is positive.
            Assert.Equal(7, FuturesContractSpecs.ResolvePointValue(unknown, 7));
            // A fallback of 0 is replaced by 1, so the result is never zero and can be used as a
            // multiplier.
            Assert.Equal(1, FuturesContractSpecs.ResolvePointValue(unknown, 0));
            // The caller's tick fallback is returned unchanged.
            Assert.Equal(0.5, FuturesContractSpecs.ResolveTickSize(unknown, 0.5));
        }
    }

    /// <summary>
    /// InstrumentMarketMetadataResolver gathers tick, lot step, multiplier, leverage, assets and
    /// fee rates from the instrument fields, its provider XML, contract specs and provider
    /// defaults. NormalizeQuantity uses that metadata to make an order size tradeable.
    /// </summary>
    public class InstrumentMarketMetadataResolverTests
    {
        /// <summary>
        /// A spot pair whose PriceIncrements (0.001 by default) disagrees with the XML TickSize
        /// 0.01. MaxLeverage 20.9 is not a whole number.
        /// </summary>
        private static Instrument SolUsdt(string priceIncrements = "0.001") => MarketInstruments.Create("SOL-USDT",
            MarketInstruments.Xml("BinanceInstrument", ("TickSize", 0.01), ("LotSize", 0.1), ("MaxLeverage", 20.9), ("BaseAsset", "SOL"), ("QuoteAsset", "USDT"), ("MakerFeeRate", 0.0002), ("TakerFeeRate", 0.0004)),
            priceIncrements: priceIncrements);

        /// <summary>
        /// A futures instrument whose provider XML carries the lot size and a contract multiplier
        /// of 0.001. Type and DpId are set as well, which marks it as a KuCoin futures contract.
        /// </summary>
        private static Instrument KucoinFutures(string symbol, double lotSize) => new()
        {
            Symbol = symbol,
            DpId = symbol,
            Type = "Futures",
            ProviderData = MarketInstruments.Xml("KucoinInstrument", ("Type", "Futures"), ("Symbol", symbol), ("LotSize", lotSize), ("Multiplier", 0.001), ("TickSize", 0.1))
        };

        [Fact]
        public void Resolve_ReadsTradingRulesFromProviderData_AndNormalizeQuantityRoundsToTheLotStep()
        {
            // A fresh instrument from the helper is used, so nothing leaks between assertions.
            var meta = InstrumentMarketMetadataResolver.Resolve(SolUsdt());

            // The tick 0.001 comes from PriceIncrements, not from the XML TickSize. The multiplier
            // defaults to 1, and leverage 20.9 becomes the whole number 20.
            Assert.Equal((0.001, 0.1, 1d, 20), (meta.TickSize, meta.QuantityStep, meta.ContractMultiplier, meta.MaxLeverage));
            Assert.Equal(("SOL", "USDT", 0.0002, 0.0004), (meta.BaseAsset, meta.QuoteAsset, meta.MakerFeeRate, meta.TakerFeeRate));
            // With no explicit minimum, the minimum order quantity equals the lot step 0.1.
            Assert.Equal(0.1, meta.MinimumOrderQuantity);
            // A spot pair is not a crypto derivative.
            Assert.False(meta.IsCryptoDerivative);

            // Spot quantities round to the nearest lot step: 0.15 goes up to 0.2.
            Assert.Equal(0.2, InstrumentMarketMetadataResolver.NormalizeQuantity(0.15, SolUsdt()));
            // 0.149 goes down to 0.1.
            Assert.Equal(0.1, InstrumentMarketMetadataResolver.NormalizeQuantity(0.149, SolUsdt()));
            // A negative quantity normalizes to 0, never to a negative lot.
            Assert.Equal(0, InstrumentMarketMetadataResolver.NormalizeQuantity(-1, SolUsdt()));
            // With no lot step the quantity is returned unchanged.
            Assert.Equal(0.123, InstrumentMarketMetadataResolver.NormalizeQuantity(0.123, MarketInstruments.Create("AAPL")));
        }

        /// <summary>
        /// The tick is taken first from the instrument text, then from the provider XML, and
        /// contract specs override both.
        /// </summary>
        [Fact]
        public void Resolve_LetsTheInstrumentTickWinOverMetadata_AndCmeSpecsWinOverBoth()
        {
            // Empty PriceIncrements make the resolver fall back to the XML TickSize 0.01.
            Assert.Equal(0.01, InstrumentMarketMetadataResolver.Resolve(SolUsdt(priceIncrements: "")).TickSize);

            // The stored multiplier 1 and tick 0.01 are both wrong for ES.
            var es = InstrumentMarketMetadataResolver.Resolve(MarketInstruments.Create("ESZ4", multiplier: 1, priceIncrements: "0.01"));
            // The spec values 0.25 and 50 replace them.
            Assert.Equal((0.25, 50d), (es.TickSize, es.ContractMultiplier));
        }

        /// <summary>
        /// KuCoin futures are sized in whole lots from the provider payload. Quantities are
        /// floored, never rounded up.
        /// </summary>
        [Fact]
        public void NormalizeQuantity_FloorsKucoinFuturesToWholeLotsFromTheCatalog()
        {
            var meta = InstrumentMarketMetadataResolver.Resolve(KucoinFutures("XBTUSDTM", 1));
            // Both flags are set for the futures contract.
            Assert.True(meta.IsKucoinFutures && meta.IsCryptoDerivative);
            // The lot step 1 and multiplier 0.001 are read from the payload.
            Assert.Equal((1d, 0.001), (meta.QuantityStep, meta.ContractMultiplier));

            // Floored: 2.7 becomes 2, where spot rounding would give 3.
            Assert.Equal(2, InstrumentMarketMetadataResolver.NormalizeQuantity(2.7, KucoinFutures("XBTUSDTM", 1)));
            // With a lot of 0.1, a quantity of 0.3 is already whole.
            Assert.Equal(0.3, InstrumentMarketMetadataResolver.NormalizeQuantity(0.3, KucoinFutures("ETHUSDTM", 0.1)));
            // Half a lot floors to 0, so nothing is sent.
            Assert.Equal(0, InstrumentMarketMetadataResolver.NormalizeQuantity(0.5, KucoinFutures("XBTUSDTM", 1)));

            // KuCoin futures without a catalog payload have no lot step, so nothing can be ordered.
            var withoutPayload = new Instrument { Symbol = "ETHUSDTM", DpId = "ETHUSDTM", Type = "Futures" };
            // With no lot step, any quantity normalizes to 0.
            Assert.Equal(0, InstrumentMarketMetadataResolver.NormalizeQuantity(3, withoutPayload));
            // The multiplier is 0 too, not the usual default of 1.
            Assert.Equal(0, InstrumentMarketMetadataResolver.Resolve(withoutPayload).ContractMultiplier);
        }

        /// <summary>
        /// Outside KuCoin futures the contract multiplier can still be inferred from the symbol.
        /// Connection names select provider fee defaults.
        /// </summary>
        [Fact]
        public void Resolve_InfersTheBtcContractMultiplierOutsideKucoinFutures_AndFillsHyperliquidFeeDefaults()
        {
            // Only the symbol is set: no Type, no DpId and no XML.
            var xbt = InstrumentMarketMetadataResolver.Resolve(new Instrument { Symbol = "XBTUSDTM" });
            // The 0.001 multiplier is inferred from the symbol text alone.
            Assert.Equal(0.001, xbt.ContractMultiplier);
            // Without the futures type and DpId, the contract is not treated as KuCoin futures.
            Assert.False(xbt.IsKucoinFutures);

            // The provider is recognised from the connection's display name, which only contains
            // the provider name.
            var hyperliquid = new Instrument { Symbol = "ETH", Connection = new Connection { Name = "Hyperliquid main" } };
            var meta = InstrumentMarketMetadataResolver.Resolve(hyperliquid);
            // ProviderName is the connection name as given.
            Assert.Equal("Hyperliquid main", meta.ProviderName);
            // With no XML rates, both built-in defaults fill the maker and taker rates.
            Assert.Equal((ExchangeFeeSchedule.HyperliquidMakerRate, ExchangeFeeSchedule.HyperliquidTakerRate), (meta.MakerFeeRate, meta.TakerFeeRate));
            // The perpetual is flagged as a crypto derivative.
            Assert.True(meta.IsCryptoDerivative);
        }
    }

    /// <summary>
    /// Net open PnL is the gross move times quantity and point value, less an estimated entry fee
    /// and an estimated exit fee. Fee rates are resolved per connection as in the fee schedule
    /// tests.
    /// </summary>
    public class PositionPnlEstimatorTests
    {
        /// <summary>
        /// Maker 0.0002, taker 0.0005, multiplier 1; shared and read-only.
        /// </summary>
        private static readonly Instrument EthUsdt = MarketInstruments.Create("ETHUSDT",
            MarketInstruments.Xml("BinanceInstrument", ("MakerFeeRate", 0.0002), ("TakerFeeRate", 0.0005)), multiplier: 1);

        /// <summary>
        /// Shows that net PnL takes both fees off the gross move, and that short positions flip the
        /// sign of the move.
        /// </summary>
        [Fact]
        public void CalculateNetOpenPnl_TakesEntryAndExitFeesOffTheGrossMove()
        {
            // No trades list, so the entry fee is priced from the position's quantity and average
            // entry price.
            var position = new Position { Instrument = MarketInstruments.Create("ESZ4"), MarketPosition = MarketPosition.Long, Quantity = 2, AverageEntryPrice = 5000 };

            // (5010 - 5000) * 2 * 50 = 1000, less 2 * 2.09 in and 2 * 2.09 out on Rithmic.
            Assert.Equal(991.64, PositionPnlEstimator.CalculateNetOpenPnl(position, "RithmicConnection", 5010), 9);
            // The same move for a short: (5000 - 5010) * 2 * 50 = -1000.
            Assert.Equal(-1000, PositionPnlEstimator.CalculateGrossUnrealized(new Position { Instrument = position.Instrument, MarketPosition = MarketPosition.Short, Quantity = 2, AverageEntryPrice = 5000 }, 5010), 9);
        }

        /// <summary>
        /// When the position has trade records, each entry trade is charged separately at the taker
        /// rate. The exit uses the rate for the given order type.
        /// </summary>
        [Fact]
        public void EstimateOpenPositionFees_ChargesEachEntryTradeAtTheTakerRate_AndTheExitAtItsOrderType()
        {
            // The average entry of 3100 is not used for entry fees when trades exist.
            var position = new Position
            {
                Instrument = EthUsdt,
                MarketPosition = MarketPosition.Long,
                Quantity = 3,
                AverageEntryPrice = 3100,
                Trades = new List<Trade>
                {
                    new() { EntryQuantity = 1, EntryPrice = 3000 },
                    new() { EntryQuantity = 2, EntryPrice = 3150 },
                    new() { EntryQuantity = 0, EntryPrice = 9999 }
                }
            };

            // 1 * 3000 * 0.0005 + 2 * 3150 * 0.0005 = 1.5 + 3.15 = 4.65. The trade with zero
            // quantity adds nothing despite its price.
            Assert.Equal(4.65, PositionPnlEstimator.EstimateOpenEntryFees(position, "BinanceConnection"), 9);
            // Limit exit at the maker rate: 3 * 3200 * 1 * 0.0002 = 1.92.
            Assert.Equal(1.92, PositionPnlEstimator.EstimateOpenExitFees(position, "BinanceConnection", 3200, OrderType.Limit), 9);
            // Gross (3200 - 3100) * 3 * 1 = 300, less both fees.
            Assert.Equal(300 - 4.65 - 1.92, PositionPnlEstimator.CalculateNetOpenPnl(position, "BinanceConnection", 3200, OrderType.Limit), 9);
        }

        /// <summary>
        /// Without a reference price, the position's own Unrealized value is the gross PnL. The
        /// exit is priced at the mark that value implies.
        /// </summary>
        [Fact]
        public void WithoutAReferencePrice_UsesUnrealizedAndPricesTheExitAtTheImpliedMark()
        {
            // Only a taker rate, so the exit is charged at the taker rate when no order type is
            // passed.
            var instrument = MarketInstruments.Create("XYZ", MarketInstruments.Xml("BinanceInstrument", ("TakerFeeRate", 0.001)), multiplier: 50);
            var position = new Position { Instrument = instrument, MarketPosition = MarketPosition.Short, Quantity = 2, AverageEntryPrice = 100, Unrealized = 300 };

            // The reported Unrealized is returned as is.
            Assert.Equal(300, PositionPnlEstimator.CalculateGrossUnrealized(position));
            // Mark 100 + 300 / (-1 * 2 * 50) = 97: exit 2 * 97 * 50 * 0.001, entry 2 * 100 * 50 * 0.001.
            Assert.Equal(9.7, PositionPnlEstimator.EstimateOpenExitFees(position, "BinanceConnection"), 9);
            // Net = 300 less 9.7 exit and 10 entry (2 * 100 * 50 * 0.001).
            Assert.Equal(300 - 9.7 - 10, PositionPnlEstimator.CalculateNetOpenPnl(position, "BinanceConnection"), 9);
        }

        /// <summary>
        /// A flat or missing position gives zero everywhere.
        /// </summary>
        [Fact]
        public void FlatOrMissingPositions_HaveNoPnlOrFees()
        {
            // Quantity and entry price are set, but the Flat state alone forces zero.
            var flat = new Position { Instrument = EthUsdt, MarketPosition = MarketPosition.Flat, Quantity = 2, AverageEntryPrice = 100 };
            Assert.Equal(0, PositionPnlEstimator.CalculateGrossUnrealized(flat, 110));
            // A null position returns 0 instead of throwing.
            Assert.Equal(0, PositionPnlEstimator.CalculateNetOpenPnl(null, "BinanceConnection", 110));
            // A missing instrument means no fee rates, so the fee is 0.
            Assert.Equal(0, PositionPnlEstimator.EstimateOpenPositionFees(new Position { MarketPosition = MarketPosition.Long, Quantity = 2, AverageEntryPrice = 100 }, "BinanceConnection", 110));
        }
    }

    /// <summary>
    /// The tracker follows one order's cumulative fills. It plans a protective slice for each newly
    /// filled amount at that amount's own price. Planning reads the order; committing records the
    /// slice. A plan is valid only against the protected quantity it was made from.
    /// </summary>
    public class OcoFillProtectionTrackerTests
    {
        /// <summary>
        /// Each fill increment is protected exactly once. The slice price is taken from the change
        /// in fill notional, not from the running average.
        /// </summary>
        [Fact]
        public void TryPlanAndCommit_ProtectEachNewFillOnceAtItsOwnPrice()
        {
            var tracker = new OcoFillProtectionTracker();
            // A part fill of 2 out of 5 at 100.
            var order = new Order { Quantity = 5, FilledQuantity = 2, FillPrice = 100, OrderState = OrderState.PartFilled };

            // TryPlan does not change the tracker; only Commit does.
            Assert.True(tracker.TryPlan(order, out var first));
            // The first slice: sequence 1, nothing protected before, 2 filled in total, so 2 to
            // protect at 100.
            Assert.Equal((1, 0d, 2d, 2d, 100d), (first!.Sequence, first.PreviousProtectedQuantity, first.CumulativeFilledQuantity, first.Quantity, first.FillPrice));
            Assert.True(tracker.Commit(first));
            // Once 2 are protected, the same fill state yields no new plan.
            Assert.False(tracker.TryPlan(order, out _));

            // Cumulative 5 at an average of 110: the new 3 were filled at (550 - 200) / 3.
            order.FilledQuantity = 5;
            order.FillPrice = 110;
            // Plans only the 3 new contracts on top of the 2 already protected.
            Assert.True(tracker.TryPlan(order, out var second));
            Assert.Equal((2, 3d), (second!.Sequence, second.Quantity));
            Assert.Equal(116.666666667, second.FillPrice, 6);
            // A slice is committed only once; the second Commit of the same plan returns false.
            Assert.True(tracker.Commit(second));
            Assert.False(tracker.Commit(second));
            // Protected notional is 2 * 100 + 3 * 116.67 = 550, which equals 5 * the average 110.
            Assert.Equal((5d, 550d, 2), (tracker.ProtectedQuantity, tracker.ProtectedFillNotional, tracker.SliceCount));
        }

        /// <summary>
        /// Committing a plan made against an older protected quantity is refused, so the same
        /// filled contracts are never covered twice.
        /// </summary>
        [Fact]
        public void Commit_RejectsASlicePlannedAgainstAnOlderProtectedQuantity()
        {
            var tracker = new OcoFillProtectionTracker();
            var order = new Order { Quantity = 4, FilledQuantity = 1, FillPrice = 50 };
            // Planned while nothing was protected: 1 contract.
            tracker.TryPlan(order, out var stale);
            order.FilledQuantity = 3;
            // Also planned from 0 protected, but covering 3 contracts.
            tracker.TryPlan(order, out var current);

            Assert.True(tracker.Commit(current));
            // Protected quantity is now 3, not the 0 this plan was made from, so it is refused.
            Assert.False(tracker.Commit(stale));
            Assert.Equal(3, tracker.ProtectedQuantity);
        }

        /// <summary>
        /// A fill reported without a price is still protected. Its slice carries price 0 and adds
        /// no notional.
        /// </summary>
        [Fact]
        public void APricelessFill_KeepsTheReportedPriceAndTheEarlierNotional()
        {
            var tracker = new OcoFillProtectionTracker();
            // The first slice, 2 at 10, gives a notional of 20.
            var order = new Order { Quantity = 4, FilledQuantity = 2, FillPrice = 10 };
            tracker.TryPlan(order, out var first);
            tracker.Commit(first);

            order.FilledQuantity = 3;
            // The order reports 3 filled but no price.
            order.FillPrice = 0;
            Assert.True(tracker.TryPlan(order, out var second));
            // One new contract at price 0: no price is derived from a missing average.
            Assert.Equal((1d, 0d), (second!.Quantity, second.FillPrice));
            tracker.Commit(second);
            // The notional stays at 20 from the first slice.
            Assert.Equal(20, tracker.ProtectedFillNotional);
        }

        /// <summary>
        /// Filled means the whole order quantity, whatever FilledQuantity says. Fills are clamped
        /// to the range from 0 to the order quantity, and an order quantity of 0 sets no cap.
        /// </summary>
        [Theory]
        [InlineData(5, 0, OrderState.Filled, 5)]
        [InlineData(5, 7, OrderState.PartFilled, 5)]
        [InlineData(5, -1, OrderState.PartFilled, 0)]
        [InlineData(0, 3, OrderState.PartFilled, 3)]
        [InlineData(5, 0, OrderState.Working, 0)]
        public void ResolveCumulativeFilledQuantity_TreatsFilledAsFullAndCapsAtTheOrderQuantity(double quantity, double filled, OrderState state, double expected)
        {
            // The order state matters: a Working order with no fills gives 0.
            Assert.Equal(expected, OcoFillProtectionTracker.ResolveCumulativeFilledQuantity(new Order { Quantity = quantity, FilledQuantity = filled, OrderState = state }));
        }

        /// <summary>
        /// A new protective group starts empty in PendingSubmission, with its own Id. The enums'
        /// size and order are fixed, since stored or displayed values may depend on them.
        /// </summary>
        [Fact]
        public void ProtectiveOrderGroup_StartsPendingSubmissionWithTheFullestStateAndRoleSets()
        {
            var group = new ProtectiveOrderGroup();

            Assert.Equal(ProtectiveOrderGroupState.PendingSubmission, group.State);
            Assert.Empty(group.Members);
            // Every new group gets a different Id.
            Assert.NotEqual(group.Id, new ProtectiveOrderGroup().Id);
            // Adding or removing a group state breaks this count.
            Assert.Equal(8, Enum.GetNames<ProtectiveOrderGroupState>().Length);
            // The role names and their order.
            Assert.Equal(new[] { "Take", "Stop", "TakeLimit" }, Enum.GetNames<ProtectiveOrderMemberRole>());
        }
    }

    /// <summary>
    /// Backtest margin per contract is taken from provider data when it holds a dollar amount per
    /// contract. Otherwise the manual value is used. Crypto derivatives get no futures margin at
    /// all.
    /// </summary>
    public class HistoricalMarginPolicyTests
    {
        /// <summary>
        /// Sets only the fields the margin policy reads.
        /// </summary>
        private static Instrument Future(string symbol, string? providerData = null, string? type = null, string? exchanges = null)
            => new() { Symbol = symbol, ProviderData = providerData, Type = type, Exchanges = exchanges };

        [Fact]
        public void ProviderMarginPerContract_IsPreferredOverTheManualValue_ForBacktestMargin()
        {
            // Provider XML with an initial margin of 15000 and a maintenance margin of 13500 per
            // contract.
            var es = Future("ESZ4", MarketInstruments.Xml("RithmicInstrument", ("InitialMarginPerContract", 15000), ("MaintenanceMargin", 13500)));

            // The manual value 1000 is passed, but the provider value wins and fromProvider
            // reports it.
            Assert.True(HistoricalMarginPolicy.TryResolveInitialMarginPerContract(es, 1000, out var initial, out var fromProvider));
            Assert.Equal((15000d, true), (initial, fromProvider));
            // Maintenance is read from its own XML field.
            Assert.True(HistoricalMarginPolicy.TryResolveMaintenanceMarginPerContract(es, 1000, out var maintenance));
            Assert.Equal(13500, maintenance);
            // The futures margin is contracts times margin per contract: 2 * 15000.
            Assert.Equal(30000, HistoricalMarginPolicy.CalculateFuturesMargin(2, initial));
        }

        /// <summary>
        /// A small InitialMargin such as 0.05 is treated as a rate and ignored. A dollar-sized one
        /// is used.
        /// </summary>
        [Fact]
        public void InitialMarginRatesAreIgnored_SoTheManualValueApplies_AndMaintenanceFallsBackToInitial()
        {
            var rate = Future("NQH5", MarketInstruments.Xml("CqgInstrument", ("InitialMargin", 0.05)));
            // The 0.05 value is ignored, so the manual 1800 is used and fromProvider is false.
            Assert.True(HistoricalMarginPolicy.TryResolveInitialMarginPerContract(rate, 1800, out var initial, out var fromProvider));
            Assert.Equal((1800d, false), (initial, fromProvider));
            // With no maintenance field, maintenance equals the initial margin.
            Assert.True(HistoricalMarginPolicy.TryResolveMaintenanceMarginPerContract(rate, 1800, out var maintenance));
            Assert.Equal(1800, maintenance);

            // The same field with a dollar amount is taken from the provider.
            var dollars = Future("NQH5", MarketInstruments.Xml("CqgInstrument", ("InitialMargin", 21000)));
            Assert.True(HistoricalMarginPolicy.TryResolveInitialMarginPerContract(dollars, 1800, out initial, out fromProvider));
            Assert.Equal((21000d, true), (initial, fromProvider));

            // When the manual value is needed and is NaN or 0, resolution fails instead of
            // returning a zero margin.
            Assert.False(HistoricalMarginPolicy.TryResolveInitialMarginPerContract(rate, double.NaN, out _, out _));
            Assert.False(HistoricalMarginPolicy.TryResolveInitialMarginPerContract(rate, 0, out _, out _));
        }

        /// <summary>
        /// A contract counts as an exchange future if it has a known root or Type Future, unless a
        /// crypto marker appears in the symbol or the exchanges.
        /// </summary>
        [Theory]
        [InlineData("MNQH5", null, "CME", true)]
        [InlineData("ZZZ", "Future", null, true)]
        [InlineData("ZZZ", "Stock", null, false)]
        [InlineData("BTC-PERP", "Future", null, false)]
        [InlineData("ESZ4", null, "BINANCE", false)]
        public void IsStandardExchangeFuture_NeedsAFuturesRootOrTypeAndNoCryptoMarker(string symbol, string? type, string? exchanges, bool expected)
        {
            // Each row passes only the field under test: a known root, a type, a perpetual symbol
            // or a crypto exchange name.
            Assert.Equal(expected, HistoricalMarginPolicy.IsStandardExchangeFuture(Future(symbol, type: type, exchanges: exchanges)));
        }

        /// <summary>
        /// Crypto futures get no futures margin, even when provider data carries a per-contract
        /// margin. Invalid contract counts or margins give 0.
        /// </summary>
        [Fact]
        public void CryptoDerivativesGetNoFuturesMargin()
        {
            // A KuCoin futures contract whose payload has a per-contract margin of 500.
            var kucoin = new Instrument { Symbol = "XBTUSDTM", DpId = "XBTUSDTM", Type = "Futures", ProviderData = MarketInstruments.Xml("KucoinInstrument", ("InitialMarginPerContract", 500)) };

            // Refused, with the out margin set to 0.
            Assert.False(HistoricalMarginPolicy.TryResolveInitialMarginPerContract(kucoin, 100, out var margin, out _));
            Assert.Equal(0, margin);
            // Negative contract counts give 0, not a negative margin.
            Assert.Equal(0, HistoricalMarginPolicy.CalculateFuturesMargin(-1, 100));
            // An infinite margin gives 0 instead of infinity.
            Assert.Equal(0, HistoricalMarginPolicy.CalculateFuturesMargin(1, double.PositiveInfinity));
        }
    }

    /// <summary>
    /// AdaptiveOrbTargetEngine.Evaluate as the ORB indicator and the research feature builder call
    /// it: an opening range of 90..100 broken upwards at 102, ATR 10, tick 0.25.
    /// </summary>
    public class AdaptiveOrbTargetEngineTests
    {
        /// <summary>
        /// Every test starts from the same long breakout and overrides only what it tests:
        /// direction, price, candidates, breakout strength, volume, trend efficiency, quality
        /// threshold, or the range low that can collapse the range.
        /// </summary>
        private static AdaptiveOrbInput Breakout(
            int direction = 1,
            double price = 102,
            AdaptiveOrbCandidate[]? candidates = null,
            double displacement = 0.4,
            double volumeRatio = 1.5,
            double trendEfficiency = 0,
            double minimumQuality = 42,
            double rangeLow = 90) => new()
        {
            Direction = direction,
            CurrentPrice = price,
            OpeningRangeHigh = 100,
            OpeningRangeLow = rangeLow,
            Atr = 10,
            TickSize = 0.25,
            BreakoutDisplacement = displacement,
            DirectionalCloseLocation = 0.8,
            VolumeRatio = volumeRatio,
            TrendEfficiency = trendEfficiency,
            MultiTimeframeAlignment = direction,
            SessionMovingAverage = 95,
            SessionVwap = 95,
            MinimumQuality = minimumQuality,
            Candidates = candidates ?? Array.Empty<AdaptiveOrbCandidate>()
        };

        /// <summary>
        /// A structural price level the engine can turn into a target zone.
        /// </summary>
        private static AdaptiveOrbCandidate Candidate(double price, AdaptiveOrbTargetSource source, double strength, string label)
            => new() { Price = price, Source = source, Strength = strength, Label = label };

        /// <summary>
        /// Shows that candidates close together merge into one zone, that candidates behind price
        /// are dropped, and that zones are ordered by distance from price.
        /// </summary>
        [Fact]
        public void Evaluate_MergesNearbyCandidatesIntoZonesAheadOfPrice_NearestFirst()
        {
            // The 106 and 106.5 candidates sit close together; 112 is further on; 98 is behind a
            // long entry at 102.
            var result = AdaptiveOrbTargetEngine.Evaluate(Breakout(1, 102, new[]
            {
                Candidate(106, AdaptiveOrbTargetSource.Vwap, 60, "VWAP"),
                Candidate(106.5, AdaptiveOrbTargetSource.Swing, 60, "Swing high"),
                Candidate(112, AdaptiveOrbTargetSource.EqualHighsLows, 80, "Equal highs"),
                Candidate(98, AdaptiveOrbTargetSource.PointOfControl, 90, "POC behind price")
            }));

            Assert.Equal(AdaptiveOrbRegime.Breakout, result.Regime);
            // 20 + 20 for price above the session average and VWAP, 25 for the timeframe alignment.
            Assert.Equal(65, result.CompositeBiasScore);
            // 38 + 0.4*24 + 0.8*10 + 0.5*8 + 0.65*13 + 6 (range about one ATR) + 11 (breakout).
            Assert.Equal(85.05, result.BreakoutQualityScore, 6);
            // For a long breakout the invalidation price is the range high, 100.
            Assert.Equal(100, result.InvalidationPrice);
            // A tradeable result has an empty reason, not null.
            Assert.Equal(string.Empty, result.NoTradeReason);

            // The merged 106 zone and the 112 zone are kept; the 98 level is dropped.
            Assert.Equal(2, result.Targets.Count);
            var first = result.Targets[0];
            // The zone price is the midpoint of its two equal-strength candidates: (106 + 106.5) /
            // 2.
            Assert.Equal(106.25, first.Price, 8);
            // The sources are combined as flags.
            Assert.Equal(AdaptiveOrbTargetSource.Vwap | AdaptiveOrbTargetSource.Swing, first.Sources);
            Assert.Equal(2, first.ConfluenceCount);
            // The candidate labels are joined with " + " in input order.
            Assert.Equal("VWAP + Swing high", first.Label);
            // 85.05*0.48 + 60*0.32 + 7 (second candidate) + 6 (distance 0.425 ATR).
            Assert.Equal(73.02, first.ConfidenceScore, 6);
            // The second zone, a single candidate, keeps its price.
            Assert.Equal(112, result.Targets[1].Price);
            Assert.Equal(AdaptiveOrbTargetSource.EqualHighLow, result.Targets[1].Sources);
            // Real zones are never marked as fallback.
            Assert.False(first.IsFallback);
        }

        /// <summary>
        /// For shorts, only candidates below price count, and the invalidation price is the range
        /// low.
        /// </summary>
        [Fact]
        public void Evaluate_ShortBreakout_LooksBelowPriceAndIsInvalidatedAtTheRangeLow()
        {
            // The 95 candidate is above the short entry at 88, so it is dropped.
            var result = AdaptiveOrbTargetEngine.Evaluate(Breakout(-1, 88, new[]
            {
                Candidate(80, AdaptiveOrbTargetSource.PriorSessionHighLow, 70, "Prior low"),
                Candidate(84, AdaptiveOrbTargetSource.Vwap, 70, "VWAP"),
                Candidate(95, AdaptiveOrbTargetSource.Swing, 70, "Above price")
            }));

            Assert.Equal(90, result.InvalidationPrice);
            // Nearest first for a short: 84 before 80.
            Assert.Equal(new[] { 84d, 80d }, result.Targets.Select(t => t.Price));
        }

        /// <summary>
        /// Confidence falls with distance in ATRs, and at most three zones are returned, highest
        /// confidence first.
        /// </summary>
        [Fact]
        public void Evaluate_ZonesFarAwayLoseConfidence_AndAtMostThreeAreKept()
        {
            // Four near zones of strength 50, and one far zone of strength 100.
            var result = AdaptiveOrbTargetEngine.Evaluate(Breakout(1, 102, new[]
            {
                Candidate(105, AdaptiveOrbTargetSource.Vwap, 50, "a"),
                Candidate(108, AdaptiveOrbTargetSource.Vwap, 50, "b"),
                Candidate(111, AdaptiveOrbTargetSource.Vwap, 50, "c"),
                Candidate(114, AdaptiveOrbTargetSource.Vwap, 50, "d"),
                Candidate(200, AdaptiveOrbTargetSource.Vwap, 100, "far")
            }));

            // "far" is 9.8 ATR away: 85.05*0.48 + 32 - 20 = 52.82, below the three near zones.
            Assert.Equal(new[] { "a", "b", "c" }, result.Targets.Select(t => t.Label));
            // Each near zone scores 85.05 * 0.48 + 50 * 0.32 + 6 = 62.824, asserted as 62.82, so
            // scores are kept to two decimals. The fourth near zone, "d", is cut by the limit of
            // three.
            Assert.Equal(new[] { 62.82, 62.82, 62.82 }, result.Targets.Select(t => t.ConfidenceScore));
        }

        /// <summary>
        /// With no candidates, a directional breakout still gets three targets projected from price
        /// in ATR steps.
        /// </summary>
        [Fact]
        public void Evaluate_WithoutStructuralTargets_ProjectsAtrFallbacksForDirectionalBreakouts()
        {
            var result = AdaptiveOrbTargetEngine.Evaluate(Breakout());

            // From 102 with ATR 10: +0.75, +1.25 and +1.75 ATR.
            Assert.Equal(new[] { 109.5, 114.5, 119.5 }, result.Targets.Select(t => t.Price));
            Assert.All(result.Targets, t => Assert.True(t.IsFallback));
            // Confidence drops by 6 for each step further out.
            Assert.Equal(new[] { 67.05, 61.05, 55.05 }, result.Targets.Select(t => t.ConfidenceScore));
        }

        /// <summary>
        /// A weak, rotational setup below the threshold still gets its scores, but no targets and a
        /// reason why.
        /// </summary>
        [Fact]
        public void Evaluate_BelowTheQualityThreshold_GivesScoresAndAReasonButNoTargets()
        {
            // Weak displacement, no volume surge and threshold 60 push quality below the bar;
            // trend efficiency 0.2 marks the market as rotational.
            var result = AdaptiveOrbTargetEngine.Evaluate(Breakout(
                candidates: new[] { Candidate(106, AdaptiveOrbTargetSource.Vwap, 90, "VWAP") },
                displacement: 0.05,
                volumeRatio: 1,
                trendEfficiency: 0.2,
                minimumQuality: 60));

            Assert.Equal(AdaptiveOrbRegime.Rotational, result.Regime);
            // A VWAP candidate exists, but no target is produced.
            Assert.Empty(result.Targets);
            Assert.True(result.BreakoutQualityScore < 60);
            Assert.Equal("Rotational conditions do not support a reliable opening-range continuation.", result.NoTradeReason);
        }

        /// <summary>
        /// Missing input, no direction, or an empty range each return only a reason.
        /// </summary>
        [Fact]
        public void Evaluate_WithoutDirectionOrRange_ReturnsOnlyAReason()
        {
            // A null input returns a result object instead of throwing.
            Assert.Equal("No opening-range snapshot is available.", AdaptiveOrbTargetEngine.Evaluate(null!).NoTradeReason);
            Assert.Equal("No confirmed opening-range direction.", AdaptiveOrbTargetEngine.Evaluate(Breakout(direction: 0)).NoTradeReason);
            // rangeLow equal to the range high of 100 leaves a range of zero width.
            var notReady = AdaptiveOrbTargetEngine.Evaluate(Breakout(rangeLow: 100));
            Assert.Equal("The opening range is not ready.", notReady.NoTradeReason);
            // The quality score is not computed for a range that is not ready.
            Assert.Equal(0, notReady.BreakoutQualityScore);
        }
    }
}
