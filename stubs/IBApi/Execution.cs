// Stand-in for IB's TWS API (IBApi), not served here: written from GalteVan's callers, not the real library.
namespace IBApi
{
    /// <summary>
    /// One fill as TWS reports it with execDetails. GalteVan's message classes only carry it, so it has no members here.
    /// </summary>
    public class Execution
    {
    }
}
