// Stand-in for dxFeed's native .NET API (com.dxfeed.*), not served here: written from GalteVan's callers, not the real library.
using System.Collections.Generic;

namespace com.dxfeed.api.events
{
    /// <summary>
    /// One batch of events, in the order the feed sent them.
    /// </summary>
    public interface IDxEventBuf<out TE> : IEnumerable<TE>
    {
    }
}
