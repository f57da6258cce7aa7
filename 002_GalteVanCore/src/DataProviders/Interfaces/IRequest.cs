namespace GalteVan.Core.DataProviders.Interfaces;

/// <summary>
/// A request sent to a data provider client.
/// </summary>
public interface IRequest
{
}
