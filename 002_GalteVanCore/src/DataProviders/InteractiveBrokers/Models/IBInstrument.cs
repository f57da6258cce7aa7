/*
 * Data model for one Interactive Brokers contract as the instrument search returns it. The
 * Main-category properties have the same names as the view-model fields the instrument manager
 * maps into an Instrument, and they are marked XmlIgnore. The provider-specific properties,
 * covering general, bond and option values, stay in XML serialization. Category attributes group
 * all of them when the object is shown in a property grid.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models
{
    /// <summary>
    /// [Serializable] opts the type into runtime serialization, while XML output is controlled
    /// separately by the XmlIgnore marks below.
    /// </summary>
    [Serializable]
    public class IBInstrument
    {
        /// <summary>
        /// XmlIgnore keeps this and every other Main property out of XML output, so after an XML
        /// round trip they come back at their defaults: 0 for numbers, null for strings.
        /// </summary>
        [XmlIgnore]
        [Category("Main")]
        public int ConId { get; set; }

        [XmlIgnore]
        [Category("Main")]
        public string Type { get; set; }

        [XmlIgnore]
        [Category("Main")]
        public string Symbol { get; set; }

        [XmlIgnore]
        [Category("Main")]
        public string LocalSymbol { get; set; }

        [XmlIgnore]
        [Category("Main")]
        public string LongName { get; set; }

        [XmlIgnore]
        [Category("Main")]
        public string Exchange { get; set; }

        [XmlIgnore]
        [Category("Main")]
        public string Currency { get; set; }

        /// <summary>
        /// Kept as text; the instrument manager parses it after turning commas into dots, so "100"
        /// gives 100.0, and an empty value leaves the multiplier unset.
        /// </summary>
        [XmlIgnore]
        [Category("Main")]
        public string Multiplier { get; set; }

        /// <summary>
        /// Converted with the invariant culture into the Instrument's PriceIncrements string, e.g.
        /// 0.01 becomes "0.01".
        /// </summary>
        [XmlIgnore]
        [Category("Main")]
        public double MinTick { get; set; }

        [XmlIgnore]
        [Category("Main")]
        public string TradingHours { get; set; }

        /// <summary>
        /// From here on no property has XmlIgnore, so all of the remaining values are written to
        /// XML.
        /// </summary>
        [Category("Provider specific")] 
        public string MarketName { get; set; }

        /// <summary>
        /// Numeric values without an initializer, such as this one, read 0 until they are set.
        /// </summary>
        [Category("Provider specific")] 
        public int PriceMagnifier { get; set; }

        [Category("Provider specific")] 
        public string OrderTypes { get; set; }

        [Category("Provider specific")] 
        public string ValidExchanges { get; set; }

        [Category("Provider specific")] 
        public int UnderConId { get; set; }

        [Category("Provider specific")] 
        public string ContractMonth { get; set; }

        [Category("Provider specific")] 
        public string Industry { get; set; }

        [Category("Provider specific")] 
        public string Category { get; set; }

        [Category("Provider specific")] 
        public string Subcategory { get; set; }

        [Category("Provider specific")] 
        public string TimeZoneId { get; set; }

        [Category("Provider specific")] 
        public string LiquidHours { get; set; }

        [Category("Provider specific")] 
        public string EvRule { get; set; }

        [Category("Provider specific")] 
        public double EvMultiplier { get; set; }

        [Category("Provider specific")] 
        public int MdSizeMultiplier { get; set; }

        [Category("Provider specific")] 
        public int AggGroup { get; set; }

        [Category("Provider specific")] 
        public string UnderSymbol { get; set; }

        [Category("Provider specific")] 
        public string UnderSecType { get; set; }

        [Category("Provider specific")] 
        public string MarketRuleIds { get; set; }

        [Category("Provider specific")] 
        public string RealExpirationDate { get; set; }

        [Category("Provider specific")] 
        public string LastTradeTime { get; set; }

        [Category("Provider specific")] 
        public string StockType { get; set; }

        /// <summary>
        /// This is the only property in the Provider specific combo legs category, so a property
        /// grid lists it apart from the other provider values.
        /// </summary>
        [Category("Provider specific combo legs")] 
        public string ComboLegsDescription { get; set; }

        // BOND values
        [Category("Provider specific")] 
        public string Cusip { get; set; }

        [Category("Provider specific")] 
        public string Ratings { get; set; }

        [Category("Provider specific")] 
        public string DescAppend { get; set; }

        [Category("Provider specific")] 
        public string BondType { get; set; }

        [Category("Provider specific")] 
        public string CouponType { get; set; }

        /// <summary>
        /// Bond flags like this one are false unless set; Coupon and the other doubles default to
        /// 0.
        /// </summary>
        [Category("Provider specific")] 
        public bool Callable { get; set; }

        [Category("Provider specific")] 
        public bool Putable { get; set; }

        [Category("Provider specific")] 
        public double Coupon { get; set; }

        [Category("Provider specific")] 
        public bool Convertible { get; set; }

        [Category("Provider specific")] 
        public string Maturity { get; set; }

        [Category("Provider specific")] 
        public string IssueDate { get; set; }

        [Category("Provider specific")] 
        public string NextOptionDate { get; set; }

        [Category("Provider specific")] 
        public string NextOptionType { get; set; }

        [Category("Provider specific")] 
        public bool NextOptionPartial { get; set; }

        [Category("Provider specific")] 
        public string Notes { get; set; }

        // OPTIONS values
        [Category("Provider specific")] 
        public string LastTradeDateOrContractMonth { get; set; }

        /// <summary>
        /// Strike is a double that defaults to 0, while Right and the other option values here are
        /// strings that default to null.
        /// </summary>
        [Category("Provider specific")] 
        public double Strike { get; set; }

        [Category("Provider specific")] 
        public string Right { get; set; }

        [Category("Provider specific")] 
        public string PrimaryExch { get; set; }

        [Category("Provider specific")] 
        public string TradingClass { get; set; }

        [Category("Provider specific")] 
        public bool IncludeExpired { get; set; }

        [Category("Provider specific")] 
        public string SecIdType { get; set; }

        [Category("Provider specific")] 
        public string SecId { get; set; }
    }
}
