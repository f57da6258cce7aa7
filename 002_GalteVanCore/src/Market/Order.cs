using System;
using System.Collections.Generic;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.Enums;
using GalteVan.Model.Model;

namespace GalteVan.Core.Market;

/// <summary>
/// One order as the program tracks it: what was asked (action, type, quantity, prices), what the
/// provider reported (state, fills, provider ids) and who owns it. Guid is the program's own id;
/// RealId, RealGuid and Sid are the ids the provider gave it.
/// </summary>
public class Order : ICloneable
{
    public long Id { get; set; }

    public long RealId { get; set; }

    public string Guid { get; set; } = System.Guid.NewGuid().ToString();

    public string RealGuid { get; set; }

    public string Sid { get; set; }

    public string ExternalOrderId { get; set; }

    public string Name { get; set; }

    public string Comment { get; set; }

    public string Oco { get; set; }

    public Instrument Instrument { get; set; }

    public OrderAction OrderAction { get; set; }

    public OrderType OrderType { get; set; }

    public OrderState OrderState { get; set; } = OrderState.Initialized;

    public OrderEnvironment OrderEnvironment { get; set; }

    public double Quantity { get; set; }

    public double FilledQuantity { get; set; }

    public double RemainingQuantity { get; set; }

    public double LimitPrice { get; set; }

    public double StopPrice { get; set; }

    public double FillPrice { get; set; }

    public double Fee { get; set; }

    public string FeeCurrency { get; set; }

    public double RequestedNotional { get; set; }

    public DateTime OrderInitDate { get; set; }

    public DateTime? OrderFillDate { get; set; }

    public string TimeInForce { get; set; }

    public int Leverage { get; set; }

    public string MarginMode { get; set; }

    public string SettlementCurrency { get; set; }

    public string ExternalAccountId { get; set; }

    public string ProviderScopeKey { get; set; }

    public string ProviderPositionKey { get; set; }

    public string ProviderPositionSide { get; set; }

    public string PositionDisposition { get; set; }

    public string ProtectiveOrderGroupId { get; set; }

    public string StrategyOwnerId { get; set; }

    public string EnabledStrategyGui { get; set; }

    public List<BracketExitTier> NativeBracketTargetTiers { get; set; }

    public List<BracketExitTier> NativeBracketStopTiers { get; set; }

    /// <summary>
    /// Memberwise copy: the instrument and the bracket tier lists are shared with the original.
    /// </summary>
    public object Clone()
    {
        return MemberwiseClone();
    }
}
