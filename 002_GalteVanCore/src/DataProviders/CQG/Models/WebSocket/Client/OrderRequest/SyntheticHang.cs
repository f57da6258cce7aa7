using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest;

/// <summary>
/// A hang of a synthetic strategy order, carried by a TransactionStatus. Nothing reads its
/// fields, so none are mapped: the reader skips them.
/// </summary>
[ProtoContract]
public class SyntheticHang
{
}
