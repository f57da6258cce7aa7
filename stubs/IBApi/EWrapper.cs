// Stand-in for IB's TWS API (IBApi), not served here: written from GalteVan's callers, not the real library.
using System;

namespace IBApi
{
    /// <summary>
    /// The callbacks a client receives from TWS. Answers to requests and the connect handshake
    /// arrive through the EReader message loop; the errors raised by eConnect and by requests made
    /// while not connected, and connectionClosed, are called directly (see EClientSocket).
    /// </summary>
    public interface EWrapper
    {
        /// <summary>
        /// The connection to TWS is established; first message of the handshake.
        /// </summary>
        void connectAck();

        /// <summary>
        /// The next order id this client may use; part of the handshake.
        /// </summary>
        void nextValidId(int orderId);

        /// <summary>
        /// Comma-separated account codes the login manages; part of the handshake.
        /// </summary>
        void managedAccounts(string accountsList);

        /// <summary>
        /// An exception raised while a message was processed.
        /// </summary>
        void error(Exception e);

        /// <summary>
        /// An error or notice from TWS. id is the request id it concerns, or -1 when it concerns the
        /// connection (for example 502: could not connect).
        /// </summary>
        void error(int id, int errorCode, string errorMsg);

        /// <summary>
        /// The answer to reqMatchingSymbols; an empty array when nothing matched.
        /// </summary>
        void symbolSamples(int reqId, ContractDescription[] contractDescriptions);

        /// <summary>
        /// One contract matching a reqContractDetails; contractDetailsEnd follows the last one.
        /// </summary>
        void contractDetails(int reqId, ContractDetails contractDetails);

        void contractDetailsEnd(int reqId);

        /// <summary>
        /// The connection ended, by eDisconnect or because TWS went away.
        /// </summary>
        void connectionClosed();
    }
}
