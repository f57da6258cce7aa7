/*
 * Makes a shallow copy by reflection. Each public property of the static type T that has both a
 * getter and a setter is read from source and set on dest, so nested objects are shared rather
 * than copied. CloneTo also returns dest.
 */
using System.Linq;

namespace GalteVan.Core.Helpers;

public static class CloneHelper
{
    public static void CopyPropertiesTo<T>(this T source, T dest)
    {
        foreach (var props in typeof(T).GetProperties().Where(prop => prop.CanRead && prop.CanWrite))
        {                            
            props.SetValue(dest, props.GetValue(source, null), null);
        }
    }

    public static T CloneTo<T>(this T source, T dest)
    {
        foreach (var props in typeof(T).GetProperties().Where(prop => prop.CanRead && prop.CanWrite))
        {                            
            props.SetValue(dest, props.GetValue(source, null), null);
        }

        return dest;
    }
}
