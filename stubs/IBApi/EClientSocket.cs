// Stand-in for IB's TWS API (IBApi), not served here: written from GalteVan's callers, not the real library.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace IBApi
{
    /// <summary>
    /// The client's connection to TWS. In this stand-in "TWS" is a SimulatedTwsEndpoint registered
    /// in process on host:port (see SimulatedTws); no socket is opened.
    /// <para>
    /// What TWS sends (the connect handshake connectAck, nextValidId, managedAccounts; the answers
    /// to requests, including their error messages) is queued here and the EReaderSignal issued;
    /// EReader.processMsgs delivers it on the client's message-loop thread. What the client side
    /// raises itself is called directly: error(-1, 502 / 501 / 326, ...) from eConnect on the
    /// calling thread, error(reqId, 504, "Not connected") from a request made while not connected,
    /// and connectionClosed (on the thread calling eDisconnect, or on a pool thread when the
    /// simulated TWS goes away).
    /// </para>
    /// </summary>
    public class EClientSocket
    {
        internal const string ConnectFailMessage =
            "Couldn't connect to TWS. Confirm that \"Enable ActiveX and Socket Clients\" is enabled and connection port is the same as \"Socket Port\" on the TWS \"Edit->Global Configuration...->API->Settings\" menu.";

        private readonly EWrapper _wrapper;
        private readonly EReaderSignal _signal;
        private readonly ConcurrentQueue<Action<EWrapper>> _messages = new();
        private readonly object _lock = new();
        private SimulatedTwsEndpoint _endpoint;
        private volatile bool _isConnected;

        public EClientSocket(EWrapper wrapper, EReaderSignal eReaderSignal)
        {
            _wrapper = wrapper ?? throw new ArgumentNullException(nameof(wrapper));
            _signal = eReaderSignal ?? throw new ArgumentNullException(nameof(eReaderSignal));
        }

        public bool IsConnected()
        {
            return _isConnected;
        }

        /// <summary>
        /// Connects to the TWS listening on host:port ("" and "localhost" mean 127.0.0.1). On
        /// success IsConnected() is true when this returns and the handshake messages wait for the
        /// EReader. With nothing registered there error(-1, 502, ...) is raised and the socket stays
        /// disconnected; a client id already connected to that TWS gives error(-1, 326, ...).
        /// </summary>
        public void eConnect(string host, int port, int clientId)
        {
            int errorCode = 0;
            string errorMessage = null;
            lock (_lock)
            {
                if (_isConnected)
                {
                    errorCode = 501;
                    errorMessage = "Already connected.";
                }
                else
                {
                    var endpoint = SimulatedTws.Find(host, port);
                    if (endpoint == null)
                    {
                        errorCode = 502;
                        errorMessage = ConnectFailMessage;
                    }
                    else if (!endpoint.Accept(this, clientId))
                    {
                        errorCode = 326;
                        errorMessage = "Unable to connect as the client id is already in use. Retry with a unique client id.";
                    }
                    else
                    {
                        _endpoint = endpoint;
                        _isConnected = true;
                        var nextValidOrderId = endpoint.NextValidOrderId;
                        var accounts = endpoint.ManagedAccounts;
                        Send(w => w.connectAck());
                        Send(w => w.nextValidId(nextValidOrderId));
                        Send(w => w.managedAccounts(accounts));
                    }
                }
            }

            if (errorCode != 0)
            {
                _wrapper.error(-1, errorCode, errorMessage);
            }
        }

        /// <summary>
        /// Closes the connection: messages not yet processed are dropped, the message loop is woken
        /// (IsConnected() is false by then) and connectionClosed is called. Does nothing when not
        /// connected.
        /// </summary>
        public void eDisconnect()
        {
            if (Close())
            {
                _wrapper.connectionClosed();
            }
        }

        /// <summary>
        /// Asks for the contracts whose symbol starts with or contains pattern (ignoring case),
        /// those starting with it first. Answered by symbolSamples.
        /// </summary>
        public void reqMatchingSymbols(int reqId, string pattern)
        {
            var endpoint = _endpoint;
            if (!_isConnected || endpoint == null)
            {
                _wrapper.error(reqId, 504, "Not connected");
                return;
            }

            var descriptions = endpoint.MatchSymbols(pattern);
            Send(w => w.symbolSamples(reqId, descriptions));
        }

        /// <summary>
        /// Asks for the details of every contract matching the fields set in contract (ConId,
        /// Symbol, SecType, Exchange, Currency, LocalSymbol). Answered by one contractDetails per
        /// match and contractDetailsEnd, or by error(reqId, 200, ...) when nothing matches.
        /// </summary>
        public void reqContractDetails(int reqId, Contract contract)
        {
            var endpoint = _endpoint;
            if (!_isConnected || endpoint == null)
            {
                _wrapper.error(reqId, 504, "Not connected");
                return;
            }

            var matches = endpoint.FindContractDetails(contract);
            if (matches.Count == 0)
            {
                Send(w => w.error(reqId, 200, "No security definition has been found for the request"));
                return;
            }

            foreach (var details in matches)
            {
                Send(w => w.contractDetails(reqId, details));
            }

            Send(w => w.contractDetailsEnd(reqId));
        }

        /// <summary>
        /// Called by EReader.processMsgs.
        /// </summary>
        internal void ProcessQueuedMessages()
        {
            while (_messages.TryDequeue(out var message))
            {
                try
                {
                    message(_wrapper);
                }
                catch (Exception e)
                {
                    _wrapper.error(e);
                }
            }
        }

        /// <summary>
        /// The simulated TWS went away: the connection closes and connectionClosed is raised on a
        /// pool thread.
        /// </summary>
        internal void DropByServer()
        {
            if (Close())
            {
                Task.Run(() => _wrapper.connectionClosed());
            }
        }

        /// <summary>
        /// Queues a message from TWS; dropped when the connection has closed meanwhile.
        /// </summary>
        private void Send(Action<EWrapper> message)
        {
            lock (_lock)
            {
                if (!_isConnected)
                {
                    return;
                }

                _messages.Enqueue(message);
            }

            _signal.issueSignal();
        }

        private bool Close()
        {
            SimulatedTwsEndpoint endpoint;
            lock (_lock)
            {
                if (!_isConnected)
                {
                    return false;
                }

                _isConnected = false;
                endpoint = _endpoint;
                _endpoint = null;
                _messages.Clear();
            }

            endpoint?.Release(this);
            _signal.issueSignal();
            return true;
        }
    }
}
