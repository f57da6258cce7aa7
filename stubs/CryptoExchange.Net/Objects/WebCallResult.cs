// Stand-in for CryptoExchange.Net (not served here): the outcome of an HTTP call. Written from the
// GalteVan callers, which assign a typed result to the untyped one only where the call itself returns
// the untyped form.

namespace CryptoExchange.Net.Objects
{
    public class WebCallResult : CallResult
    {
        public WebCallResult(Error error)
            : base(error)
        {
        }
    }

    public class WebCallResult<T> : WebCallResult
    {
        public WebCallResult(T data, Error error)
            : base(error)
        {
            Data = data;
        }

        /// <summary>
        /// The answer; default when the call failed before one was read.
        /// </summary>
        public T Data { get; }
    }
}
