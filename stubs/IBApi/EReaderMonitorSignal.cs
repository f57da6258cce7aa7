// Stand-in for IB's TWS API (IBApi), not served here: written from GalteVan's callers, not the real library.
using System.Threading;

namespace IBApi
{
    /// <summary>
    /// An EReaderSignal on a monitor. A signal issued while nobody waits is kept, so the next
    /// waitForSignal returns at once; several signals before one wait count as one.
    /// </summary>
    public class EReaderMonitorSignal : EReaderSignal
    {
        private readonly object _lock = new();
        private bool _signaled;

        public void issueSignal()
        {
            lock (_lock)
            {
                _signaled = true;
                Monitor.PulseAll(_lock);
            }
        }

        public void waitForSignal()
        {
            lock (_lock)
            {
                while (!_signaled)
                {
                    Monitor.Wait(_lock);
                }

                _signaled = false;
            }
        }
    }
}
