// Stand-in for CryptoExchange.Net (not served here): the handle of one socket subscription. Written
// from the GalteVan callers, which only close it; the socket client that made it says what closing
// does on the wire.

using System;
using System.Threading;
using System.Threading.Tasks;

namespace CryptoExchange.Net.Objects.Sockets
{
    public class UpdateSubscription
    {
        private readonly Func<Task> _close;
        private int _closed;

        public UpdateSubscription(Func<Task> close)
        {
            _close = close;
        }

        /// <summary>
        /// Stops the updates. A second call does nothing.
        /// </summary>
        public Task CloseAsync()
        {
            if (Interlocked.Exchange(ref _closed, 1) == 1 || _close == null)
            {
                return Task.CompletedTask;
            }

            return _close();
        }
    }
}
