// Stand-in for IB's TWS API (IBApi), not served here: written from GalteVan's callers, not the real library.
namespace IBApi
{
    /// <summary>
    /// The full description of one contract, as answered to reqContractDetails. The members are
    /// those that GalteVan's IBInstrument carries over.
    /// </summary>
    public class ContractDetails
    {
        public ContractDetails()
        {
            Contract = new Contract();
        }

        public Contract Contract { get; set; }
        public string MarketName { get; set; }
        public double MinTick { get; set; }
        public int PriceMagnifier { get; set; }
        public string OrderTypes { get; set; }

        /// <summary>
        /// Comma-separated exchange codes, for example "SMART,NYSE,ARCA".
        /// </summary>
        public string ValidExchanges { get; set; }

        public int UnderConId { get; set; }
        public string LongName { get; set; }
        public string ContractMonth { get; set; }
        public string Industry { get; set; }
        public string Category { get; set; }
        public string Subcategory { get; set; }
        public string TimeZoneId { get; set; }
        public string TradingHours { get; set; }
        public string LiquidHours { get; set; }
        public string EvRule { get; set; }
        public double EvMultiplier { get; set; }
        public int MdSizeMultiplier { get; set; }
        public int AggGroup { get; set; }
        public string UnderSymbol { get; set; }
        public string UnderSecType { get; set; }
        public string MarketRuleIds { get; set; }
        public string RealExpirationDate { get; set; }
        public string LastTradeTime { get; set; }
        public string StockType { get; set; }

        // Bond fields
        public string Cusip { get; set; }
        public string Ratings { get; set; }
        public string DescAppend { get; set; }
        public string BondType { get; set; }
        public string CouponType { get; set; }
        public bool Callable { get; set; }
        public bool Putable { get; set; }
        public double Coupon { get; set; }
        public bool Convertible { get; set; }
        public string Maturity { get; set; }
        public string IssueDate { get; set; }
        public string NextOptionDate { get; set; }
        public string NextOptionType { get; set; }
        public bool NextOptionPartial { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// Copies the details and their contract, so an answer never shares an instance with the
        /// simulated TWS.
        /// </summary>
        internal ContractDetails Copy()
        {
            var copy = (ContractDetails)MemberwiseClone();
            copy.Contract = Contract?.Copy();
            return copy;
        }
    }
}
