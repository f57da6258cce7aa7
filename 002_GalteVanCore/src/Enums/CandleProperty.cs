/*
 * Names a candle field; Unset is 0, so the default selects none.
 */
namespace GalteVan.Core.Enums;

public enum CandleProperty
{
    Unset = 0,
    Open = 1,
    High = 2,
    Low = 3,
    Close = 4,
    DateTime = 5,
    Volume = 6,
}
