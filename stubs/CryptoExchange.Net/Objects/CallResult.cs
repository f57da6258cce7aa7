// Stand-in for CryptoExchange.Net (not served here): the outcome of a call, successful when it
// carries no error. Written from the GalteVan callers (Success, Error, Data).

namespace CryptoExchange.Net.Objects
{
    public class CallResult
    {
        public CallResult(Error error)
        {
            Error = error;
        }

        public Error Error { get; }

        public bool Success => Error == null;
    }

    public class CallResult<T> : CallResult
    {
        public CallResult(T data)
            : base(null)
        {
            Data = data;
        }

        public CallResult(Error error)
            : base(error)
        {
        }

        /// <summary>
        /// The answer; default when the call failed before one was read.
        /// </summary>
        public T Data { get; }
    }
}
