// Stand-in for IB's TWS API (IBApi), not served here: written from GalteVan's callers, not the real library.
namespace IBApi
{
    /// <summary>
    /// Wakes the thread that runs the message loop when messages from TWS are waiting.
    /// </summary>
    public interface EReaderSignal
    {
        void issueSignal();

        void waitForSignal();
    }
}
