/*
 * Lists connection types with Real only; the CQG and Interactive Brokers enums also have Paper.
 */
namespace GalteVan.Core.DataProviders.Enums;

public enum ConnectionType
{
    Real
}
