using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest;

/// <summary>
/// A fill of one leg of a strategy order, listed in a TransactionStatus. Nothing reads its fields,
/// so none are mapped: the reader skips them.
/// </summary>
[ProtoContract]
public class StrategyLegFill
{
}
