/*
 * Protobuf-net contract describing one contract as the server reports it: identity and symbols,
 * price and tick scaling, dates, exchange and group names, strategy makeup, volume scaling and
 * margin details. ContractId and ContractSymbol are marked required, so they are written even when
 * they hold default values. Nested types such as TickSizeByPrice, TickSizeByDateTillExpiration,
 * StrategyDefinition, Text, ContributorParameters and ConversionMetadata carry the parts that have
 * their own structure.
 */
using System.Collections.Generic;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;

[ProtoContract]
public class ContractMetadata
{
    /// <summary>
    /// Properties are grouped by meaning rather than by field number, so numbers such as 70, 44, 59
    /// and 53 appear out of order; only the number decides where a value lands on the wire.
    /// </summary>
    [ProtoMember(1, IsRequired = true)]
    public uint ContractId { get; set; }
    [ProtoMember(2, IsRequired = true)]
    public string ContractSymbol { get; set; }
    [ProtoMember(70)]
    public string CqgContractSymbol { get; set; }
    [ProtoMember(3)]
    public double CorrectPriceScale { get; set; }
    [ProtoMember(4)]
    public uint DisplayPriceScale { get; set; }
    [ProtoMember(5)]
    public string Description { get; set; }
    [ProtoMember(6)]
    public string Title { get; set; }
    [ProtoMember(7)]
    public double TickSize { get; set; }
    [ProtoMember(8)]
    public string Currency { get; set; }
    [ProtoMember(9)]
    public double TickValue { get; set; }
    [ProtoMember(10)]
    public string CFICode { get; set; }
    [ProtoMember(11)]
    public bool IsMostActive { get; set; }
    /// <summary>
    /// Dates and delays are carried as raw long values, and nothing in this class converts them.
    /// </summary>
    [ProtoMember(12)]
    public long LastTradingDate { get; set; }
    [ProtoMember(13)]
    public long FirstNoticeDate { get; set; }
    [ProtoMember(14)]
    public string UnderlyingContractSymbol { get; set; }
    [ProtoMember(15)]
    public uint MarginStyle { get; set; }
    [ProtoMember(16)]
    public string InstrumentGroupName { get; set; }
    [ProtoMember(17)]
    public long SessionInfoId { get; set; }
    [ProtoMember(18)]
    public string Mic { get; set; }
    [ProtoMember(44)]
    public string MicDescription { get; set; }
    [ProtoMember(20)]
    public long MarketDataDelay { get; set; }
    [ProtoMember(59)]
    public long EndOfDayDelay { get; set; }
    [ProtoMember(21)]
    public string ShortInstrumentGroupName { get; set; }
    [ProtoMember(22)]
    public string InstrumentGroupDescription { get; set; }
    /// <summary>
    /// One TickSizeByPrice per price tier, so a list, as TickSizesByDte is.
    /// </summary>
    [ProtoMember(23)]
    public List<TickSizeByPrice> TickSizesByPrice { get; set; }
    /// <summary>
    /// Each TickSizeByDateTillExpiration entry carries its own Id alongside its tick size and tick
    /// value.
    /// </summary>
    [ProtoMember(24)]
    public List<TickSizeByDateTillExpiration> TickSizesByDte { get; set; }
    [ProtoMember(25)]
    public uint TickSizesByDteId { get; set; }
    /// <summary>
    /// Strike is a long and StrikePrice a double; both are kept as received, and this class does
    /// not tie one to the other.
    /// </summary>
    [ProtoMember(26)]
    public long Strike { get; set; }
    [ProtoMember(27)]
    public double StrikePrice { get; set; }
    [ProtoMember(28)]
    public string DialectId { get; set; }
    [ProtoMember(29)]
    public string CountryCode { get; set; }
    /// <summary>
    /// StrategyDefinition nests a tree of StrategyNodeDefinition entries, each holding a
    /// LegDefinition or a NestedStrategy that can itself hold another StrategyDefinition.
    /// </summary>
    [ProtoMember(30)]
    public StrategyDefinition StrategyDefinition { get; set; }
    [ProtoMember(31)]
    public string ContractSize { get; set; }
    [ProtoMember(32)]
    public uint PositionTracking { get; set; }
    [ProtoMember(33)]
    public bool SpeculationTypeRequired { get; set; }
    [ProtoMember(34)]
    public string MaturityMonthYear { get; set; }
    [ProtoMember(53)]
    public long MaturityDate { get; set; }
    [ProtoMember(35)]
    public PriceDisplayMode PriceDisplayMode { get; set; }
    // Deprecated field
    [ProtoMember(38)]
    public PriceDisplayMode ObsoleteDiscretionaryPriceDisplayMode { get; set; }
    [ProtoMember(39)]
    public string ForeignCurrency { get; set; }
    /// <summary>
    /// VolumeScale, TradeSizeIncrement and ContractSizeInUnits use System.Decimal, not the shared
    /// Decimal class, so protobuf-net writes them in its own decimal layout.
    /// </summary>
    [ProtoMember(40)]
    public decimal VolumeScale { get; set; }
    [ProtoMember(41)]
    public long VolumeDisplayExponent { get; set; }
    [ProtoMember(42)]
    public decimal TradeSizeIncrement { get; set; }
    [ProtoMember(60)]
    public bool HasInvertedPriceLadder { get; set; }
    [ProtoMember(45)]
    public uint DomLadderCompressionRatio { get; set; }
    [ProtoMember(46)]
    public bool ExpectOffTickPrices { get; set; }
    [ProtoMember(47)]
    public bool HasExchangeVolume { get; set; }
    [ProtoMember(61)]
    public bool HasYields { get; set; }
    [ProtoMember(48)]
    public string Isin { get; set; }
    [ProtoMember(49)]
    public double MaintenanceMargin { get; set; }
    [ProtoMember(50)]
    public decimal ContractSizeInUnits { get; set; }
    /// <summary>
    /// ContractSizeUnit is a Text, so the unit can arrive as a key, as plain text, or as a format
    /// with parameters.
    /// </summary>
    [ProtoMember(51)]
    public Text ContractSizeUnit { get; set; }
    [ProtoMember(52)]
    public long LastDeliveryDate { get; set; }
    /// <summary>
    /// Each entry pairs a contributor id with a list of NamedValue parameters.
    /// </summary>
    [ProtoMember(54)]
    public List<ContributorParameters> ContributorParameters { get; set; }
    [ProtoMember(55)]
    public uint PeriodType { get; set; }
    [ProtoMember(56)]
    public uint PeriodValue { get; set; }
    [ProtoMember(57)]
    public string SymbolId { get; set; }
    /// <summary>
    /// Deleted is a plain flag, and nothing in this class acts on it.
    /// </summary>
    [ProtoMember(58)]
    public bool Deleted { get; set; }
    [ProtoMember(62)]
    public long ContributorGroupId { get; set; }
    [ProtoMember(63)]
    public long SourceContractId { get; set; }
    [ProtoMember(66)]
    public string Issuer { get; set; }
    [ProtoMember(67)]
    public string OptionMaturityId { get; set; }
    /// <summary>
    /// ConversionMetadata holds two raw uint contract ids, one for a currency rate and one for a
    /// currency hedge.
    /// </summary>
    [ProtoMember(68)]
    public ConversionMetadata ConversionMetadata { get; set; }
    [ProtoMember(69)]
    public long MarketStateGroupId { get; set; }
    [ProtoMember(71)]
    public uint SettlementMethod { get; set; }
    [ProtoMember(72)]
    public uint ExerciseStyle { get; set; }
    [ProtoMember(73)]
    public uint PricingConvention { get; set; }
    [ProtoMember(74)]
    public bool IsUserDefinedInstrument { get; set; }
}
