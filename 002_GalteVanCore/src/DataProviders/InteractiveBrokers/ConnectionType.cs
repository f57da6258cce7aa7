/*
 * Lists Interactive Brokers connection kinds: Paper is 0 and Real is 1.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers;

public enum ConnectionType
{
    Paper,
    Real
}
