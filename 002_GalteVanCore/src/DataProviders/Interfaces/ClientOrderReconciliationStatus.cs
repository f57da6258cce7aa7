namespace GalteVan.Core.DataProviders.Interfaces;

/// <summary>
/// Normalized server truth used after durable command ambiguity.
/// </summary>
public enum ClientOrderReconciliationStatus
{
    /// <summary>
    /// Unresolved is 0, so a defaulted status never reads as a definite outcome.
    /// </summary>
    Unresolved = 0,
    Accepted = 1,
    Active = 2,
    PartiallyFilled = 3,
    Filled = 4,
    Cancelled = 5,
    Rejected = 6,
    Expired = 7,
    NotFound = 8,
}
