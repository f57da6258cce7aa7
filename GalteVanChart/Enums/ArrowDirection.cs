/*
 * Up and Down, plus a hollow form of each, numbered 0 to 3 in declaration order.
 */
namespace GalteVan.Chart.Enums;

public enum ArrowDirection
{
    Up,
    Down,
    UpHollow,
    DownHollow
}
