/*
 * Two calculation modes, Sync and Async; Sync is the default 0.
 */
namespace GalteVan.Core.Enums;

public enum CalcMode
{
    Sync,
    Async
}
