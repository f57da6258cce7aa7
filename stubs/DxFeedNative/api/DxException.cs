// Stand-in for dxFeed's native .NET API (com.dxfeed.*), not served here: written from GalteVan's callers, not the real library.
using System;

namespace com.dxfeed.api
{
    /// <summary>
    /// Raised by the native API when the feed refuses or fails an operation, for example a
    /// connection to an address where no feed answers.
    /// </summary>
    public class DxException : Exception
    {
        public DxException(string message) : base(message)
        {
        }

        public DxException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
