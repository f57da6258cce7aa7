using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    /// <summary>
    /// Wraps a CompoundOrder for submission.
    /// </summary>
    [ProtoContract()]
    public class NewCompoundOrder
    {
        public CompoundOrder CompoundOrder{ get; set;}

        public bool PartialFillsHandling{ get; set;}
    }
}
