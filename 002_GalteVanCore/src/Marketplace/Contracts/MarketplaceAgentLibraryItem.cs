namespace GalteVan.Core.Marketplace.Contracts;

/// <summary>
/// Décrit un agent détenu par l'utilisateur connecté.
/// </summary>
public sealed record MarketplaceAgentLibraryItem
{
    public required Guid EntitlementPublicId { get; init; }
    public required Guid ListingPublicId { get; init; }
    public required string Slug { get; init; }
    public required string Title { get; init; }
    public required string ListingVersion { get; init; }
    public required string PackageDownloadUrl { get; init; }
    /// <summary>
    /// Required with no default, so every item states when its access ends.
    /// </summary>
    public required DateTimeOffset EntitledUntilUtc { get; init; }
    public bool CanFollow { get; init; }
    public bool CanPublish { get; init; }

    /// <summary>
    /// Indique si un guide LLM est configuré pour cet agent.
    /// </summary>
    public bool HasLlmGuide { get; init; }

    /// <summary>
    /// Indique si le guide LLM est accessible au consommateur connecté.
    /// </summary>
    public bool CanDownloadLlmGuide { get; init; }

    /// <summary>
    /// URL HTTPS dédiée au téléchargement du guide LLM.
    /// </summary>
    public string? LlmGuideDownloadUrl { get; init; }

    /// <summary>
    /// Empreinte SHA-256 hexadécimale attendue du guide LLM.
    /// </summary>
    public string? LlmGuideSha256 { get; init; }

    /// <summary>
    /// Defaults to "Stopped" when the payload omits it; kept as a free-form string rather than an
    /// enum.
    /// </summary>
    public string RuntimeState { get; init; } = "Stopped";

    /// <summary>
    /// Returns only Title, so controls bound to this item, such as WPF lists, show the agent title.
    /// </summary>
    public override string ToString() => Title;
}
