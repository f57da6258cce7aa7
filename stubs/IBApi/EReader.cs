// Stand-in for IB's TWS API (IBApi), not served here: written from GalteVan's callers, not the real library.
namespace IBApi
{
    /// <summary>
    /// Hands the messages TWS sent to the client's EWrapper. The usual loop, on a thread of the
    /// client's own:
    /// <code>
    /// var reader = new EReader(clientSocket, signal);
    /// reader.Start();
    /// while (clientSocket.IsConnected()) { signal.waitForSignal(); reader.processMsgs(); }
    /// </code>
    /// In this stand-in the simulated TWS queues its messages on the EClientSocket as it answers a
    /// request and issues the signal; processMsgs calls the callbacks for every queued message, on
    /// the thread that calls it.
    /// </summary>
    public class EReader
    {
        private readonly EClientSocket _clientSocket;
        private readonly EReaderSignal _signal;

        public EReader(EClientSocket clientSocket, EReaderSignal signal)
        {
            _clientSocket = clientSocket;
            _signal = signal;
        }

        /// <summary>
        /// Starts reading. Messages queued before this (the connect handshake) are signalled now, so
        /// the first waitForSignal of the loop returns at once.
        /// </summary>
        public void Start()
        {
            _signal.issueSignal();
        }

        /// <summary>
        /// Calls the EWrapper for every message waiting, in the order TWS sent them. An exception
        /// thrown by a callback is passed to error(Exception) and the next message is processed.
        /// </summary>
        public void processMsgs()
        {
            _clientSocket.ProcessQueuedMessages();
        }
    }
}
