/*
 * Static argument checks that throw ArgumentNullException. The optional name becomes the
 * exception's parameter name, and a default text takes its place when the name is omitted.
 */
using System;

namespace GalteVan.Core.DataProviders.Utility
{
    public class Guard
    {
        public static void AgainstNullOrEmpty(string param, string name = null)
        {
            // An empty string fails like null, while whitespace such as " " passes.
            if (string.IsNullOrEmpty(param))
                throw new ArgumentNullException(name ?? "The Guarded argument was null or empty.");
        }

        public static void AgainstNull(object param, string name = null)
        {
            if (param == null)
                throw new ArgumentNullException(name ?? "The Guarded argument was null.");
        }

        public static void AgainstDateTimeMin(DateTime param, string name = null)
        {
            // default(DateTime) equals MinValue, so an unset DateTime is rejected.
            if (param == DateTime.MinValue)
                throw new ArgumentNullException(name ?? "The Guarded argument was DateTime min.");
        }
    }
}
