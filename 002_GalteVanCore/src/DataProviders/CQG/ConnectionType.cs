/*
 * Lists CQG connection kinds: Paper is 0 and Real is 1.
 */
namespace GalteVan.Core.DataProviders.CQG;

public enum ConnectionType
{
    Paper,
    Real
}
