using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting
{
    /// <summary>
    /// Defines a status of a trade subscription request.
    /// </summary>
    [ProtoContract]
    public class TradeSubscriptionStatus
    {
        /// <summary>
        /// Uniquely identifies the subscription within a session. 
        /// If an item should be unsubscribed, use the Id of a subscription to unsubscribe.
        /// </summary>
        [ProtoMember(1)]
        public uint Id { get; set; }

        /// <summary>
        /// Status code of a subscription request.
        /// </summary>
        [ProtoMember(2)]
        public StatusCode StatusCode { get; set; } = new StatusCode();

        /// <summary>
        /// Textual representation of a status code.
        /// </summary>
        /// <remarks>
        /// Note: use 'details' instead.
        /// </remarks>
        [Obsolete(" Note: use 'details' instead.")]
        [ProtoMember(3)]
        public string? TextMessage { get; set; }

        /// <summary>
        /// Status code details.
        /// </summary>
        [ProtoMember(4)]
        public string? Details { get; set; }
    }
}
