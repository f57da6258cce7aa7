// Stand-in for CryptoExchange.Net (not served here): one update a socket subscription hands to its
// handler. Written from the GalteVan callers, which read Data.

namespace CryptoExchange.Net.Objects.Sockets
{
    public class DataEvent<T>
    {
        public DataEvent(T data)
        {
            Data = data;
        }

        public T Data { get; }
    }
}
