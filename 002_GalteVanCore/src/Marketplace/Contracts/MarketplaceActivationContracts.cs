/*
 * Defines the records an agent exchanges with the entitlement broker and the seller-signed risk
 * profile that bounds a buyer's settings. Acknowledgements and heartbeats carry command sequence
 * numbers and agent state. The risk profile checks its own canonical form in Validate.
 * CreateEffectiveRisk runs Validate first, then checks buyer-chosen limits against the profile's
 * ceilings, so an invalid profile never produces an effective risk.
 */
namespace GalteVan.Core.Marketplace.Contracts;

/// <summary>
/// Acknowledges one agent command.
/// </summary>
public sealed record MarketplaceCommandAcknowledgement(Guid CommandPublicId,long Sequence,string Outcome,string Detail);

/// <summary>
/// Local desired and observed agent state reported to the entitlement broker.
/// </summary>
public sealed record MarketplaceBotHeartbeat
{
    public required Guid EntitlementPublicId { get; init; }
    public required string DesiredState { get; init; }
    public required string ObservedState { get; init; }
    public required string ListingVersion { get; init; }
    public string? AccountAlias { get; init; }
    public string? Detail { get; init; }
    /// <summary>
    /// Required even when no command has been processed, unlike the nullable telemetry fields that
    /// follow.
    /// </summary>
    public required long LastCommandSequence { get; init; }
    public bool PerformanceTelemetryEnabled { get; init; }
    public decimal? AgentRealizedPnl { get; init; }
    public decimal? AgentUnrealizedPnl { get; init; }
    public string? AgentPosition { get; init; }
}

/// <summary>
/// Parameters that may be constrained by the buyer but must not exceed the seller's signed ceiling.
/// </summary>
public sealed record MarketplacePortableRiskProfile
{
    /// <summary>
    /// Validate rejects any other SchemaVersion, so a profile whose version differs from this
    /// constant cannot produce an effective risk.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    public const int MaximumPublisherEntryBlockSeconds = 45;
    public const int MaximumPublisherFlattenSeconds = 90;
    public const int MaximumDisplayNameLength = 160;
    public const int MaximumSupportedInstruments = 64;
    public const int MaximumInstrumentLength = 40;
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string DisplayName { get; init; }
    public IReadOnlyList<string> SupportedInstruments { get; init; } = Array.Empty<string>();
    public IReadOnlyList<MarketplaceAgentOrderType> SupportedOrderTypes { get; init; } = Array.Empty<MarketplaceAgentOrderType>();
    public decimal DefaultQuantityMultiplier { get; init; } = 1m;
    public decimal MaximumQuantityMultiplier { get; init; } = 1m;
    public decimal MaximumOrderQuantity { get; init; } = 1m;
    public decimal MaximumAbsolutePosition { get; init; } = 1m;
    public decimal MaximumDailyLoss { get; init; } = 1m;
    public int MaximumSignalAgeSeconds { get; init; } = 30;
    /// <summary>
    /// Both publisher timings default to their maximums, 45 and 90 seconds, which pass the ordering
    /// check in Validate against the default 30-second signal age.
    /// </summary>
    public int PublisherEntryBlockSeconds { get; init; } = MaximumPublisherEntryBlockSeconds;
    public int PublisherFlattenSeconds { get; init; } = MaximumPublisherFlattenSeconds;
    public bool FlattenOnStop { get; init; } = true;
    public void Validate()
    {
        if(SchemaVersion!=CurrentSchemaVersion)throw new InvalidOperationException($"Unsupported marketplace risk schema version {SchemaVersion}.");
        if(string.IsNullOrWhiteSpace(DisplayName))throw new InvalidOperationException("A risk profile display name is required.");
        // The name must have no leading or trailing whitespace, at most 160 characters and no
        // control characters.
        if(DisplayName.Length>MaximumDisplayNameLength||!string.Equals(DisplayName,DisplayName.Trim(),StringComparison.Ordinal)||DisplayName.Any(char.IsControl))throw new InvalidOperationException("The risk profile display name is too long or contains control characters.");
        if(SupportedInstruments==null||SupportedInstruments.Count==0||SupportedInstruments.Count>MaximumSupportedInstruments)throw new InvalidOperationException($"A risk profile must contain between 1 and {MaximumSupportedInstruments} instruments.");
        // Each instrument must be non-blank, at most 40 characters, trimmed, upper case, free of
        // double spaces and limited to A-Z, 0-9, '-', '.', '_', ':', '/' and space. The list must
        // be strictly ascending by ordinal comparison, which also rejects duplicates: ["ES","NQ"]
        // passes, while ["NQ","ES"] or ["ES","ES"] fails because the comparison is >= 0.
        string? previousInstrument=null;foreach(var instrument in SupportedInstruments){if(string.IsNullOrWhiteSpace(instrument)||instrument.Length>MaximumInstrumentLength||!string.Equals(instrument,instrument.Trim(),StringComparison.Ordinal)||!string.Equals(instrument,instrument.ToUpperInvariant(),StringComparison.Ordinal)||instrument.Contains("  ",StringComparison.Ordinal)||instrument.Any(character=>!((character>='A'&&character<='Z')||(character>='0'&&character<='9')||character=='-'||character=='.'||character=='_'||character==':'||character=='/'||character==' '))||(previousInstrument!=null&&StringComparer.Ordinal.Compare(previousInstrument,instrument)>=0))throw new InvalidOperationException("Supported instruments must use the canonical sorted V1 format.");previousInstrument=instrument;}
        // Allows one to four entries, though the message names only the lower bound.
        if(SupportedOrderTypes==null||SupportedOrderTypes.Count==0||SupportedOrderTypes.Count>4)throw new InvalidOperationException("At least one supported order type is required.");
        // Each value must be a defined enum member, must appear once, and the list must be in
        // ascending numeric order.
        if(SupportedOrderTypes.Any(value=>!Enum.IsDefined(value))||SupportedOrderTypes.Distinct().Count()!=SupportedOrderTypes.Count||!SupportedOrderTypes.SequenceEqual(SupportedOrderTypes.OrderBy(value=>(int)value)))throw new InvalidOperationException("Supported order types must be known, unique, and in canonical order.");
        if(DefaultQuantityMultiplier<=0m||MaximumQuantityMultiplier<=0m||DefaultQuantityMultiplier>MaximumQuantityMultiplier)throw new InvalidOperationException("The quantity multiplier limits are invalid.");
        if(MaximumOrderQuantity<=0m||MaximumAbsolutePosition<=0m||MaximumOrderQuantity>MaximumAbsolutePosition)throw new InvalidOperationException("The order and position limits are invalid.");
        // Zero is accepted here; in CreateEffectiveRisk a zero ceiling places no upper bound on
        // the buyer's daily-loss value.
        if(MaximumDailyLoss<0m)throw new InvalidOperationException("Maximum daily loss cannot be negative.");
        if(MaximumSignalAgeSeconds is<1 or>3600)throw new InvalidOperationException("Maximum signal age must be between 1 and 3600 seconds.");
        // Enforces signal age <= entry block < flatten. With a 30-second signal age, an entry
        // block of 45 and a flatten of 90 pass; an entry block of 20, or a flatten equal to the
        // entry block, fails.
        if(PublisherEntryBlockSeconds<MaximumSignalAgeSeconds||PublisherFlattenSeconds<=PublisherEntryBlockSeconds)throw new InvalidOperationException("Publisher heartbeat safety limits are invalid.");
        if(PublisherEntryBlockSeconds>MaximumPublisherEntryBlockSeconds||PublisherFlattenSeconds>MaximumPublisherFlattenSeconds)throw new InvalidOperationException($"Marketplace V1 requires publisher loss protection no slower than {MaximumPublisherEntryBlockSeconds}s entry-block and "+$"{MaximumPublisherFlattenSeconds}s flatten.");
        if(!FlattenOnStop)throw new InvalidOperationException("Marketplace V1 requires flatten-on-stop.");
    }

    /// <summary>
    /// Buyer values must be positive and no greater than the matching ceilings. Signal age and
    /// publisher timings come from the profile unchanged, so a buyer cannot alter them.
    /// </summary>
    public MarketplaceEffectiveRisk CreateEffectiveRisk(decimal quantityMultiplier,
        decimal maximumOrderQuantity,decimal maximumAbsolutePosition,decimal maximumDailyLoss)
    {
        Validate();
        if(quantityMultiplier<=0m||quantityMultiplier>MaximumQuantityMultiplier)throw new InvalidOperationException("The buyer quantity multiplier exceeds the signed seller ceiling.");
        if(maximumOrderQuantity<=0m||maximumOrderQuantity>MaximumOrderQuantity)throw new InvalidOperationException("The buyer order limit exceeds the signed seller ceiling.");
        if(maximumAbsolutePosition<=0m||maximumAbsolutePosition>MaximumAbsolutePosition)throw new InvalidOperationException("The buyer position limit exceeds the signed seller ceiling.");
        // With a ceiling of 500, a buyer value of 600 fails and 0 passes; with a ceiling of 0, any
        // non-negative buyer value passes.
        if(maximumDailyLoss<0m||(MaximumDailyLoss>0m&&maximumDailyLoss>MaximumDailyLoss))throw new InvalidOperationException("The buyer daily-loss limit exceeds the signed seller ceiling.");
        return new MarketplaceEffectiveRisk(quantityMultiplier,maximumOrderQuantity,maximumAbsolutePosition,maximumDailyLoss,
            MaximumSignalAgeSeconds,PublisherEntryBlockSeconds,PublisherFlattenSeconds);
    }
}
