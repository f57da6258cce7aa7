using System.Diagnostics.CodeAnalysis;

// OrderRequestNewOrder maps tag 2 onto the NewOrder property it inherits (ProtoPartialMember);
// protobuf-net's analyzer looks for the member on the derived class only and reports it as missing.
[assembly: SuppressMessage("ProtoBuf", "PBN0002", Scope = "type", Target = "~T:GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.OrderRequestNewOrder")]
