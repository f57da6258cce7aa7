namespace GalteVan.Chart.Classes;

/// <summary>
/// The chart an alert or a script belongs to.
/// </summary>
public class Chart
{
}
