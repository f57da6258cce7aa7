/*
 * Describes an entry order plus lists of target and stop exit tiers, with the external account id
 * and provider scope key. Both tier lists start empty rather than null, so code can add tiers or
 * loop over them without a null check.
 */
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Market;

namespace GalteVan.Core.DataProviders.Common.Request;

[DataContract]
public class SubmitBracketOrderRequest : IRequest
{
    [DataMember(Order = 1, Name = "entryOrder")]
    public Order EntryOrder { get; set; } = null!;

    [DataMember(Order = 2, Name = "targetTiers")]
    public List<BracketExitTier> TargetTiers { get; set; } = [];

    [DataMember(Order = 3, Name = "stopTiers")]
    public List<BracketExitTier> StopTiers { get; set; } = [];

    [DataMember(Order = 4, Name = "externalAccountId")]
    public string? ExternalAccountId { get; set; }

    [DataMember(Order = 5, Name = "providerScopeKey")]
    public string? ProviderScopeKey { get; set; }
}

/// <summary>
/// One exit tier, pairing a quantity with a whole-number tick count.
/// </summary>
[DataContract]
public class BracketExitTier
{
    [DataMember(Order = 1, Name = "quantity")]
    public double Quantity { get; set; }

    [DataMember(Order = 2, Name = "ticks")]
    public int Ticks { get; set; }
}
