using System;

namespace GalteVan.Core.Attributes;

/// <summary>
/// Marks a connection-options property that is stored as one Name/Value row of the
/// ConnectionOptions table.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CustomConnectionOptionAttribute : Attribute
{
}
