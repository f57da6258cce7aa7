/*
 * Holds a Hyperliquid market's identity, trading parameters and latest market figures, grouped
 * into Main, Provider specific and Market data categories for a property grid. The class is
 * XML-serializable, but Type, Symbol and ConnectionId are excluded from XML, so only the
 * provider-specific and market-data values round-trip. QuoteAsset starts as "USDC" and Multiplier
 * as 1, and every other number starts at zero until a loader fills it. The spot loader sets a
 * subset of these, and fields such as OraclePrice and FundingRate stay at 0 there.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using GalteVan.Core.DataProviders.Hyperliquid.Enums;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    [Serializable]
    public class HyperliquidInstrument : IHyperliquidInstrument
    {
        /// <summary>
        /// XmlIgnore keeps this out of serialized XML, so after deserialization Type is at its
        /// default until code sets it again.
        /// </summary>
        [XmlIgnore]
        [Category("Main")]
        public HyperliquidMarketType Type
        {
            get; set;
        }

        /// <summary>
        /// Also excluded from XML, so a deserialized instrument has no Symbol until one is
        /// assigned.
        /// </summary>
        [XmlIgnore]
        [Category("Main")]
        public string Symbol
        {
            get; set;
        }

        [XmlIgnore]
        [Category("Main")]
        public int ConnectionId
        {
            get; set;
        }

        [Category("Provider specific")]
        public string Description
        {
            get; set;
        }


        /// <summary>
        /// For spot markets this comes from the exchange's size decimals.
        /// </summary>
        [Category("Provider specific")]
        public int QuantityDecimals
        {
            get; set;
        }

        [Category("Provider specific")]
        public int MaxLeverage
        {
            get; set;
        }

        [Category("Provider specific")]
        public bool OnlyIsolated
        {
            get; set;
        }

        [Category("Provider specific")]
        public bool IsDelisted
        {
            get; set;
        }

        /// <summary>
        /// For spot markets this holds the exchange's spot index.
        /// </summary>
        [Category("Provider specific")]
        public int Index
        {
            get; set;
        }

        [Category("Provider specific")]
        public double TickSize
        {
            get; set;
        }

        [Category("Provider specific")]
        public double LotSize
        {
            get; set;
        }
        [Category("Provider specific")]
        public string QuoteAsset
        {
            // Defaults to USDC so instruments built without a loader still carry a quote asset.
            get; set;
        } = "USDC";

        [Category("Provider specific")]
        public double Multiplier
        {
            // Defaults to 1, which is also the value the spot loader assigns.
            get; set;
        } = 1;

        /// <summary>
        /// A value of 0 here means no figure was supplied, for example when the ticker was missing.
        /// </summary>
        [Category("Market data")]
        public double MarkPrice
        {
            get; set;
        }

        [Category("Market data")]
        public double MidPrice
        {
            get; set;
        }

        [Category("Market data")]
        public double OraclePrice
        {
            get; set;
        }

        [Category("Market data")]
        public double FundingRate
        {
            get; set;
        }

        [Category("Market data")]
        public double OpenInterest
        {
            get; set;
        }

        [Category("Market data")]
        public double NotionalVolume
        {
            get; set;
        }

        [Category("Market data")]
        public double PreviousDayPrice
        {
            get; set;
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to rebuild instances.
        /// </summary>
        public HyperliquidInstrument()
        {
        }
    }
}
