using System.ComponentModel;

namespace GalteVan.Core.Enums;

/// <summary>
/// Life of an order from creation to a final state. Filled, Cancelled, Rejected and Expired are
/// final.
/// </summary>
public enum OrderState
{
    [Description("Initialized")]
    Initialized,
    [Description("Submitted")]
    Submitted,
    [Description("Accepted")]
    Accepted,
    [Description("Accepted by risk")]
    AcceptedByRisk,
    [Description("Trigger pending")]
    TriggerPending,
    [Description("Working")]
    Working,
    [Description("Change pending")]
    ChangePending,
    [Description("Change submitted")]
    ChangeSubmitted,
    [Description("Cancel pending")]
    CancelPending,
    [Description("Cancel submitted")]
    CancelSubmitted,
    [Description("Part filled")]
    PartFilled,
    [Description("Filled")]
    Filled,
    [Description("Cancelled")]
    Cancelled,
    [Description("Rejected")]
    Rejected,
    [Description("Expired")]
    Expired,
    [Description("Unknown")]
    Unknown
}
