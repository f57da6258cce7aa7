namespace GalteVan.Core.Enums;

/// <summary>
/// Controls how a historical engine evaluates a broker account position that
/// was not established by its owned strategies.
/// </summary>
public enum HistoricalPositionSyncMode
{
    /// <summary>
    /// Ignore observed account positions while owned orders and strategy state
    /// continue to simulate normally.
    /// </summary>
    Disabled,

    /// <summary>
    /// Adopt an observed position for management tools when its signed
    /// instrument quantity exactly equals the net fill quantity of currently
    /// owned activations, and enforce protection only when those owned orders
    /// remain working. This is a quantity ownership contract, not a per-lot
    /// identity proof.
    /// </summary>
    AdoptOwnedExactMatch
}
