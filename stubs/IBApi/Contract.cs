// Stand-in for IB's TWS API (IBApi), not served here: written from GalteVan's callers, not the real library.
namespace IBApi
{
    /// <summary>
    /// One instrument as TWS describes it. A request fills only the fields it filters on (for
    /// example Symbol, SecType, Exchange, Currency); TWS answers with every field set.
    /// </summary>
    public class Contract
    {
        public int ConId { get; set; }
        public string Symbol { get; set; }
        public string SecType { get; set; }
        public string LastTradeDateOrContractMonth { get; set; }
        public double Strike { get; set; }
        public string Right { get; set; }
        public string Multiplier { get; set; }
        public string Exchange { get; set; }
        public string PrimaryExch { get; set; }
        public string Currency { get; set; }
        public string LocalSymbol { get; set; }
        public string TradingClass { get; set; }
        public bool IncludeExpired { get; set; }
        public string SecIdType { get; set; }
        public string SecId { get; set; }
        public string ComboLegsDescription { get; set; }

        /// <summary>
        /// A field-by-field copy, so an answer never shares an instance with the simulated TWS.
        /// </summary>
        internal Contract Copy()
        {
            return (Contract)MemberwiseClone();
        }
    }
}
