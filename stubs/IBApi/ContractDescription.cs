// Stand-in for IB's TWS API (IBApi), not served here: written from GalteVan's callers, not the real library.
namespace IBApi
{
    /// <summary>
    /// One match of reqMatchingSymbols: the contract and the security types of the derivatives
    /// that have it as underlying.
    /// </summary>
    public class ContractDescription
    {
        public ContractDescription()
        {
        }

        public ContractDescription(Contract contract, string[] derivativeSecTypes)
        {
            Contract = contract;
            DerivativeSecTypes = derivativeSecTypes;
        }

        public Contract Contract { get; set; }
        public string[] DerivativeSecTypes { get; set; }
    }
}
