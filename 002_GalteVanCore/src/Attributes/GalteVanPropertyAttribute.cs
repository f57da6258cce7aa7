namespace GalteVan.Core.Attributes;

/// <summary>
/// Marks a script property as a user setting: it is shown in the property grid, copied with the
/// script, hashed into audit reports and turned into a factory parameter by the indicator support
/// generator.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class GalteVanPropertyAttribute : Attribute
{
}
