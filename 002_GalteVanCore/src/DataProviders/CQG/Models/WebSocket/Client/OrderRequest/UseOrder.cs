using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    /// <summary>
    /// Contains information about an order to be used
    /// </summary>
    [ProtoContract]
    public class UseOrder
    {
        /// <summary>
        /// Order ID
        /// </summary>
        [ProtoMember(1)]
        public string OrderId { get; set; }

        /// <summary>
        /// Account ID
        /// </summary>
        [ProtoMember(2)]
        public int AccountId { get; set; }
    }
}
