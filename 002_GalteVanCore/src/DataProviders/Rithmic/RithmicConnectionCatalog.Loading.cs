using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace GalteVan.Core.DataProviders.Rithmic
{
    internal static partial class RithmicConnectionCatalog
    {
        /// <summary>
        /// Names the catalog file; without it the file is RithmicConnections.json beside the
        /// program.
        /// </summary>
        public const string CatalogPathEnvironmentVariable = "GALTEVAN_RITHMIC_CONNECTIONS";

        /// <summary>
        /// Reads the server addresses of each system and gateway from the catalog file: a JSON
        /// array of profiles whose property names are those of the RithmicConnectionProfile
        /// constructor. A missing file gives an empty catalog, so every connect reports that no
        /// configuration was found; a later profile for the same system and gateway replaces an
        /// earlier one.
        /// </summary>
        private static IReadOnlyDictionary<string, RithmicConnectionProfile> LoadProfiles()
        {
            var profiles = new Dictionary<string, RithmicConnectionProfile>(StringComparer.OrdinalIgnoreCase);
            var path = Environment.GetEnvironmentVariable(CatalogPathEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(path))
                path = Path.Combine(AppContext.BaseDirectory, "RithmicConnections.json");

            if (!File.Exists(path))
                return profiles;

            foreach (var profile in JsonConvert.DeserializeObject<List<RithmicConnectionProfile>>(File.ReadAllText(path)) ?? new List<RithmicConnectionProfile>())
            {
                if (profile != null)
                    profiles[GetKey(profile.SystemName, profile.GatewayName)] = profile;
            }

            return profiles;
        }
    }
}
