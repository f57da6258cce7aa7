namespace GalteVan.Core.Definitions;

/// <summary>
/// Instrument kinds by name; the provider mappers write the name as an instrument's Type.
/// </summary>
public enum InstrumentType
{
    Future
}
