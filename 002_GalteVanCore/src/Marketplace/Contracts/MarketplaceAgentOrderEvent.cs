/*
 * Holds one order lifecycle event as an immutable record: every member can be set only during
 * initialization, each required member must appear in the object initializer or the code does not
 * compile, and two events with equal member values compare equal.
 */
namespace GalteVan.Core.Marketplace.Contracts;

/// <summary>
/// Publisher-generated order lifecycle event.
/// </summary>
public sealed record MarketplaceAgentOrderEvent
{
    /// <summary>
    /// Defaults to 1 when the initializer leaves it out.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public required Guid EventPublicId { get; init; }
    public required Guid ListingPublicId { get; init; }
    public required string ListingVersion { get; init; }
    /// <summary>
    /// Unlike the other identifiers, this one is not required, so an event can be built without it.
    /// </summary>
    public Guid SourceGenerationPublicId { get; init; }
    public required Guid PublisherSessionPublicId { get; init; }
    public required MarketplaceAgentSourceType SourceType { get; init; }
    public required long Sequence { get; init; }
    public required MarketplaceAgentOrderEventType EventType { get; init; }
    public required string SourceOrderId { get; init; }
    public string? SourceExecutionId { get; init; }
    public required string Instrument { get; init; }
    public required MarketplaceAgentOrderSide Side { get; init; }
    public required MarketplaceAgentOrderType OrderType { get; init; }
    public required decimal Quantity { get; init; }
    /// <summary>
    /// These quantities and prices are nullable, so null marks a value the event does not carry.
    /// </summary>
    public decimal? FilledQuantity { get; init; }
    public decimal? RemainingQuantity { get; init; }
    public decimal? AverageFillPrice { get; init; }
    public decimal? LimitPrice { get; init; }
    public decimal? StopPrice { get; init; }
    public string? TimeInForce { get; init; }
    public string? OcoGroup { get; init; }
    /// <summary>
    /// False unless the initializer sets it.
    /// </summary>
    public bool ReduceOnly { get; init; }
    public string? StatusDetail { get; init; }
    public required DateTimeOffset ObservedAtUtc { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
}
