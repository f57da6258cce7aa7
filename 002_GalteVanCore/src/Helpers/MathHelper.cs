/*
 * For positive values, snaps to the nearest multiple of tickSize, with an exact halfway value
 * rounding up.
 */
namespace GalteVan.Core.Helpers;

public static class MathHelper
{
    public static double RoundToTickSize(this double value, double tickSize)
    {
        var tickRemainder = value % tickSize;
        if (tickRemainder == 0) return value;
        var floor = value - tickRemainder;
        var lower = floor + tickSize;

        return tickRemainder < lower - value ? floor : lower;
    }
}
