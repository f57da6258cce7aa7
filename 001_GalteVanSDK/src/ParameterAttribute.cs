namespace GalteVan.SDK;

/// <summary>
/// Specifies metadata for a strategy or indicator parameter,
/// supporting optimization and UI display.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class ParameterAttribute : Attribute
{
    /// <summary>
    /// The display name of the parameter in the UI.
    /// </summary>
    public string Display { get; set; } = String.Empty;
    /// <summary>
    /// Minimum allowed value for optimization.
    /// </summary>
    public double Min { get; set; } = Double.MinValue;
    /// <summary>
    /// Maximum allowed value for optimization.
    /// </summary>
    public double Max { get; set; } = Double.MaxValue;
    /// <summary>
    /// Optimization step increment.
    /// </summary>
    public double Step { get; set; } = 1; 
}
