using System.Collections.Generic;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    /// <summary>
    /// Price is a plain double here, unlike the scaled long prices used on Order.
    /// </summary>
    [ProtoContract()]
    public class CrossOrderParameters
    {
        public List<SideAllocation> SideAllocations{ get; set;}

        public double Price{ get; set;}

        public string TransactionId{ get; set;}

        public List<LegAllocation> LegAllocations{ get; set;}
    }
}
