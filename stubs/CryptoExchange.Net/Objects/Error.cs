// Stand-in for CryptoExchange.Net (not served here): the error a failed call carries. Written from
// the GalteVan callers, which read its Message.

namespace CryptoExchange.Net.Objects
{
    public class Error
    {
        public Error(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
