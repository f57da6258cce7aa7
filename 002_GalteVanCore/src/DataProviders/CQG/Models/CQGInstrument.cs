using System.ComponentModel;
using System.Xml.Serialization;

namespace GalteVan.Core.DataProviders.CQG.Models
{
    /// <summary>
    ///     Instrument messages describe instruments and groups of instruments
    /// </summary>
    [Serializable]
    public class CQGInstrument
    {
        /// <summary>
        /// Every Main-category property is XmlIgnore, so XML serialization writes only the Provider
        /// specific properties. InstrumentId comes from the search result and is copied onto the
        /// full model after a detail lookup.
        /// </summary>
        [XmlIgnore]
        [Category("Main")]
        public string InstrumentId { get; set; }

        #region Instrument

        /// <summary>
        ///     This identifies the message as an instrument
        /// </summary>
        [XmlIgnore]
        [Category("Main")]
        public string InstrumentType { get; set; }

        /// <summary>
        ///     da_fes will attempt to maintain the symbol identifier for an instrument indefinitely. But, in rare cases, it may be
        ///     necessary for da_fes to re - use a symbol identifier for another symbol.A symbol re - use could happen in
        ///     circumstances like: a).The exchange decides to do a complete symbol change. b).CQG decides to treat an identical
        ///     instrument on a different exchange as different
        /// </summary>
        [XmlIgnore]
        [Category("Main")]
        public string Symbol { get; set; }

        /// <summary>
        ///     Name for instrument intended for user display and search
        /// </summary>
        [XmlIgnore]
        [Category("Main")]
        public string FullName { get; set; }

        /// <summary>
        ///     Description for instrument intended for user display and search
        /// </summary>
        [XmlIgnore]
        [Category("Main")]
        public string Description { get; set; }

        /// <summary>
        /// Copied into the Exchanges field of the application instrument. TickSize below is a
        /// non-nullable double, so a missing tick size can only appear as 0; the manager stores it
        /// as text in PriceIncrements, for example 0.25 becomes "0.25".
        /// </summary>
        [XmlIgnore]
        [Category("Main")]
        public string ExchangeAbbreviation { get; set; }

        /// <summary>
        ///     The currency in which instrument is traded
        /// </summary>
        [XmlIgnore]
        [Category("Main")]
        public string Currency { get; set; }

        /// <summary>
        ///     Tick size (aka minimum price increment) for the instrument. This value may be null in instruments of "adjustable
        ///     tick size" type and instruments that use variable tick size(for example, calendar spreads on crude oil futures).
        ///     Use TickSizeScheduleEntry messages to scheduled changes in instrument tick size
        /// </summary>
        [XmlIgnore]
        [Category("Main")]
        public double TickSize { get; set; }

        #endregion

        #region InstrumentProperties

        /// <summary>
        ///     Internal contract identifier used by CQG
        /// </summary>
        [Category("Provider specific")]
        public uint ContractId { get; set; }

        /// <summary>
        ///     Display price is equal to the actual price divided by value of this
        /// </summary>
        [Category("Provider specific")]
        public double DisplayPriceScale { get; set; }
        
        /// <summary>
        /// Serialized with the other Provider specific properties, unlike the Main ones above.
        /// </summary>
        [Category("Provider specific")]
        public string Title { get; set; }
        /// <summary>
        /// Provider supplied; nothing shown here reads it.
        /// </summary>
        [Category("Provider specific")]
        public double TickValue { get; set; }
        /// <summary>
        ///     CFI code(ISO 10962) classification for the instrument. da_fes sets position 2 (categorically Category) of CFI-code
        ///     field with one of the
        ///     supported asset class constants and position 3 (Group) of CFI-code field, depending on the asset class, with
        ///     either
        ///     sub-asset classes
        ///     (for example, commodity assets like Metals, Grains, Livestock) or it could contain group-type values (stocks,
        ///     options, etc.). Please note that the group type
        ///     for an equity option is EO rather than O.For more information about exchange-specific instrument types please use
        ///     IBM(Mnemonic: mnem) field.All other positions are not supported now but may be populated in the future
        /// </summary>
        [Category("Provider specific")]
        public string CfiCode { get; set; }

        /// <summary>
        ///     Contract is defined as most active contract by exchange.This flag is supported for Date based Futures
        /// </summary>
        [Category("Provider specific")]
        public bool IsMostActive { get; set; }

        /// <summary>
        ///     This value holds a number representing the last date is tradable (for DateBased and Outright type instruments) or
        ///     expiration
        ///     date (for expirable instruments) should be populated.This number represents the actual trading day plus the offset
        ///     per CQG’s DateConversion algorithm.• The offset is actually 0x40000000 and has to be added to a value to be
        ///     recognized as a
        ///     DateTime and can also be subtracted to become an underlying date
        /// </summary>
        [Category("Provider specific")]
        public long LastTradingDate { get; set; }

        /// <summary>
        ///     The group to which the instrument belongs. The ta_ntq uses this value for market data subscriptions, consequently
        ///     it
        ///     the group's long name. For example "ICE EU Coffee"
        /// </summary>
        [Category("Provider specific")]
        public string InstrumentGroupName { get; set; }

        /// <summary>
        ///     Defines a schedule of tradable sessions.This session definition is computed according to this schema:
        ///     • 0 – means that executions may occur at any time there is a tradable session for this instrument
        ///     • 1 – means that we don’t know the schedule and so executions may occur at any time. This instrument may be tradable
        ///     24x7 or it might just be that we don’t have schedule information.
        /// </summary>
        [Category("Provider specific")]
        public long SessionInfoId { get; set; }

        /// <summary>
        ///     A less than15 character group name intended for F/A symbol construction.da_fes will use this name to build portions
        ///     of the
        ///     name based symbol. For example "ICE-EU-CFE"
        /// </summary>
        [Category("Provider specific")]
        public string ShortInstrumentGroupName { get; set; }

        /// <summary>
        /// Third group field beside InstrumentGroupName and ShortInstrumentGroupName; of the three,
        /// only InstrumentGroupName is used by the manager, which stores it as LocalSymbol.
        /// </summary>
        [Category("Provider specific")]
        public string InstrumentGroupDescription { get; set; }

        /// <summary>
        ///     Internal symbol identifier used by CQG
        /// </summary>
        [Category("Provider specific")]
        public string DialectId { get; set; }

        /// <summary>
        ///     Numeric representation of instrument’s country.Country code is constructed according to ISO3166 Alpha-2 standard,
        ///     where two characters (ASCII-characters from range [A, Z] are converted into a number by the following transform:
        ///     𝑐𝑜𝑑𝑒 = (𝑐𝑜𝑑𝑒𝑓𝑖𝑟𝑠𝑡𝑐ℎ𝑎𝑟𝑎𝑐𝑡𝑒𝑟 – 65) ∗ 26 + 𝑐𝑜𝑑𝑒𝑠𝑒𝑐𝑜𝑛𝑑𝑐ℎ𝑎𝑟𝑎𝑐𝑡𝑒𝑟
        /// </summary>
        [Category("Provider specific")]
        public string CountryCode { get; set; }

        /// <summary>
        ///     Commodity's contract quantity
        /// </summary>
        [Category("Provider specific")]
        public string ContractSize { get; set; }

        /// <summary>
        ///     Determines a level of position tracking for the instrument. da_fes put position updates onto single tracking level
        ///     message group.Polling (request current positions) differs for different tracking types:
        ///     • Polling is made at CurAcct message group - for position tracking at account level
        ///     • CurAcctInstr message group - for position tracking at account instrument
        ///     • CurAcctInstrChild message group - for position tracking at account instrument child levels
        /// </summary>
        [Category("Provider specific")]
        public uint PositionTracking { get; set; }

        /// <summary>
        ///     Defines that for this instrument attribute it is necessary to use speculation-type option.If it is set to true,
        ///     then speculation-type field fill is required with one of "Speculation/Hedge/Spread" values, otherwise option
        ///     will not be accepted
        /// </summary>
        [Category("Provider specific")]
        public bool SpeculationTypeRequired { get; set; }

        /// <summary>
        ///     Used for representation of futures maturity month and year
        /// </summary>
        [Category("Provider specific")]
        public string MaturityMonthYear { get; set; }

        /// <summary>
        ///     SharedInstrMsg.PriceDisplayMode enum describes price display mode for the instrument
        /// </summary>
        [Category("Provider specific")]
        public int PriceDisplayMode { get; set; }

        /// <summary>
        ///     This long number represents the true volume value to the precision needed, but to implementation check overflow
        ///     the name Mantissa DisplayVolume was chosen
        ///     The mantissa should not be interpreted as a standard IEEE floating point value or used “as-is”
        /// </summary>
        [Category("Provider specific")]
        public decimal VolumeScaleSignificand { get; set; }

        /// <summary>
        ///     For internal use
        /// </summary>
        [Category("Provider specific")]
        public long VolumeDisplayExponent { get; set; }

        /// <summary>
        ///     Determines smallnest necessary quantity from instrument
        /// </summary>
        [Category("Provider specific")]
        public decimal TradeSizeIncrement { get; set; }

        /// <summary>
        ///     An optional user-intended physical description of the instrument
        /// </summary>
        [Category("Provider specific")]
        public string ExtendedDescription { get; set; }

        /// <summary>
        ///     Represents the MIC (market identifier code) description of the Mnemonic field
        /// </summary>
        [Category("Provider specific")]
        public string MicDescription { get; set; }

        /// <summary>
        ///     da_fes will not report volume received from the exchange for instruments that use this attribute
        /// </summary>
        [Category("Provider specific")]
        public bool HasExchangeVolume { get; set; }

        /// <summary>
        ///     Identifies an exchange for this instrument
        /// </summary>
        [Category("Provider specific")]
        public int ExchangeId { get; set; }
        #endregion
    }
}
