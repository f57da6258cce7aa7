/*
 * Looks up connection profiles by system and gateway name in a dictionary that LoadProfiles builds
 * once, on the first lookup. Both names are trimmed and joined with a bar to form the key.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GalteVan.Core.DataProviders.Rithmic
{
    internal static partial class RithmicConnectionCatalog
    {
        private static readonly Lazy<IReadOnlyDictionary<string, RithmicConnectionProfile>> ProfilesByKey =
            new Lazy<IReadOnlyDictionary<string, RithmicConnectionProfile>>(LoadProfiles);

        public static bool TryGetProfile(string systemName, string gatewayName, out RithmicConnectionProfile profile)
        {
            return ProfilesByKey.Value.TryGetValue(GetKey(systemName, gatewayName), out profile);
        }

        private static string GetKey(string systemName, string gatewayName)
        {
            return Normalize(systemName) + "|" + Normalize(gatewayName);
        }

        private static string Normalize(string value)
        {
            // Null becomes empty, so " A " with a null gateway gives the key "A|", the same as "A"
            // with "".
            return (value ?? string.Empty).Trim();
        }
    }
}
