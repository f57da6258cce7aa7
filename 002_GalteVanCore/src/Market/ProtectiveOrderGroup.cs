/*
 * Mutable data holders for a group of protective exit orders tied to a position, with their
 * broker-side identifiers, quantities and prices. Nothing here changes state or checks values;
 * callers set and update every field.
 */
#nullable enable
using GalteVan.Core.Enums;
using GalteVan.Model.Model;
using System;
using System.Collections.Generic;

namespace GalteVan.Core.Market;

public enum ProtectiveOrderMemberRole
{
    /// <summary>
    /// The group uses these roles to tell its take, stop and take-limit members apart.
    /// </summary>
    Take,
    Stop,
    TakeLimit
}

public sealed class ProtectiveOrderMember
{
    public string? ClientOrderId { get; set; }
    public string? ProviderOrderId { get; set; }
    public ProtectiveOrderMemberRole Role { get; set; }
    public OrderState State { get; set; }
    public double Quantity { get; set; }
    public double TriggerPrice { get; set; }
    public double LimitPrice { get; set; }
}

public sealed class ProtectiveOrderGroup
{
    /// <summary>
    /// Each new group gets a fresh GUID in hyphenated "D" format, separate from any
    /// ProviderGroupId.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public string? ProviderGroupId { get; set; }
    public string? ProviderScopeKey { get; set; }
    public string? ProviderPositionKey { get; set; }
    public string? ProviderPositionSide { get; set; }
    public Instrument? Instrument { get; set; }
    public double Quantity { get; set; }
    public bool ReduceOnly { get; set; }
    public ProtectiveOrderGroupState State { get; set; }
    public bool RequiresReconciliation { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Set to creation time here; nothing in this class refreshes it on later changes.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Starts empty rather than null, so members can be added without a null check unless a caller
    /// assigns null.
    /// </summary>
    public List<ProtectiveOrderMember> Members { get; set; } = new();
}
