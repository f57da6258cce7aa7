// Stand-in for dxFeed's native .NET API (com.dxfeed.*), not served here: written from GalteVan's callers, not the real library.
namespace com.dxfeed.api.candle
{
    /// <summary>
    /// One attribute of a candle symbol (exchange, period, price, session, alignment or price
    /// level), as made by CandleSymbolAttributes.
    /// </summary>
    public interface ICandleSymbolAttribute
    {
    }
}
