namespace GalteVan.SDK;

/// <summary>
/// Display name of a strategy or indicator class; the host shows it instead of the type name.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class DisplayAttribute : Attribute
{
    /// <summary>
    /// The name shown in the UI.
    /// </summary>
    public string Name { get; set; } = String.Empty;
}
