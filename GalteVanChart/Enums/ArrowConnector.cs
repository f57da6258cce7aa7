namespace GalteVan.Chart.Enums;

/// <summary>
/// Which point of the arrow sits on the given price: None centres it, Tip puts its point there.
/// </summary>
public enum ArrowConnector
{
    None,
    Tip
}
