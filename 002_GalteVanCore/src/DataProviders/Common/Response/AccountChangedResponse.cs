/*
 * Reports figures for an external account: realized and unrealized amounts, starting capital,
 * available balance, currency, and an auto-liquidate threshold with its time, plus a provider
 * scope key and display name. Every value is nullable, so a response can leave any field unset.
 */
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.Common.Response;

public class AccountChangedResponse : IResponse
{
    [DataMember(Order = 1, Name = "realized")]
    public double? Realized { get; set; }

    [DataMember(Order = 2, Name = "unrealized")]
    public double? Unrealized { get; set; }

    [DataMember(Order = 3, Name = "startingCapital")]
    public double? StartingCapital { get; set; }

    [DataMember(Order = 4, Name = "externalAccountId")]
    public string? ExternalAccountId { get; set; }

    [DataMember(Order = 5, Name = "externalAccountCurrency")]
    public string? ExternalAccountCurrency { get; set; }

    [DataMember(Order = 6, Name = "availableBalance")]
    public double? AvailableBalance { get; set; }

    [DataMember(Order = 7, Name = "autoLiquidateThreshold")]
    public double? AutoLiquidateThreshold { get; set; }

    [DataMember(Order = 8, Name = "autoLiquidateThresholdTime")]
    public DateTime? AutoLiquidateThresholdTime { get; set; }

    [DataMember(Order = 9, Name = "providerScopeKey")]
    public string? ProviderScopeKey { get; set; }

    [DataMember(Order = 10, Name = "providerDisplayName")]
    public string? ProviderDisplayName { get; set; }
}
