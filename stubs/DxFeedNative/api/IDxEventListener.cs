// Stand-in for dxFeed's native .NET API (com.dxfeed.*), not served here: written from GalteVan's callers, not the real library.
namespace com.dxfeed.api
{
    /// <summary>
    /// Base of the listeners a subscription delivers events to.
    /// </summary>
    public interface IDxEventListener
    {
    }
}
