using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting
{
    /// <summary>
    /// Specifies StatusFilter parameters, such as a list of all transaction statuses and "skip transactions" flag. 
    /// If filter doesn't use any parameter, then all transactions included to order snapshot.
    /// </summary>
    [ProtoContract]
    public class TransactionStatusFilter
    {
        /// <summary>
        /// Flag showing whether transactions must be skipped or not.
        /// </summary>
        [ProtoMember(1)]
        public bool SkipTransactions { get; set; }

        /// <summary>
        /// Filter the snapshot of entire fills by a list of the specified transaction statuses.
        /// </summary>
        [ProtoMember(2)]
        public List<TransactionStatus> TransactionStatuses { get; set; } = new List<TransactionStatus>();
    }
}
