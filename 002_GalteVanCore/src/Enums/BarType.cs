/*
 * Lists bar building kinds, each with Description display text and a fixed number.
 */
using System.ComponentModel;

namespace GalteVan.Core.Enums;

public enum BarType
{
    [Description("Time")]
    Time = 0,
    [Description("Heiken Ashi")]
    HeikenAshi = 1,
    [Description("UniRenko")]
    UniRenko = 2,
    [Description("Range")]
    Range = 3,
    [Description("Volume")]
    Volume = 4,
    [Description("Classic Renko")]
    ClassicRenko = 5,
    [Description("RENRITRO Renko")]
    RENRITRORenko = 6,
    /// <summary>
    /// Custom is 100, so 7 through 99 stay free for further built-in bar types.
    /// </summary>
    [Description("Custom")]
    Custom = 100,
}
