/*
 * Selects when calculation runs; OnBarClose is the default 0.
 */
namespace GalteVan.Core.Enums;

public enum CalculateMode
{
    OnBarClose,
    OnEachTick,
    OnPriceChange
}
