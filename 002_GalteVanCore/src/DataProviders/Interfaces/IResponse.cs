namespace GalteVan.Core.DataProviders.Interfaces;

/// <summary>
/// An answer from a data provider client.
/// </summary>
public interface IResponse
{
}
