/*
 * Chooses isolated or cross margin for backtests; Isolated is 0.
 */
namespace GalteVan.Core.Enums;

public enum BacktestMarginMode
{
    Isolated,
    Cross
}
