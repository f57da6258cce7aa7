/*
 * Protobuf-net contract for one outgoing client message: a logon, a logoff and lists of
 * information, trade subscription and order requests, each carried as its own field.
 */
using System.Collections.Generic;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.InformationRequest;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Logoff;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Logon;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client;

[ProtoContract]
public class ClientMsg
{
    /// <summary>
    /// Field numbers, not declaration order, fix the wire layout, so Logon at 100 and Logoff at 102
    /// must keep their numbers.
    /// </summary>
    [ProtoMember(100)]
    public Logon.Logon Logon { get; set; }
    [ProtoMember(102)]
    public Logoff.Logoff Logoff { get; set; }
    [ProtoMember(1)]
    public List<InformationRequest.InformationRequest> InformationRequests { get; set; }
    [ProtoMember(2)]
    public List<TradeSubscription> TradeSubscriptions { get; set; }
    [ProtoMember(3)]
    public List<OrderRequest.OrderRequest> OrderRequests { get; set; }
}
