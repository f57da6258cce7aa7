// Stand-in for HyperLiquid.Net (not served here): one API (agent) wallet approved by a user, from
// the info "extraAgents" answer ({name, address, validUntil}). GalteVan serializes the list and looks
// for its agent's address in it.

using System;

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidExtraAgent
    {
        public string Name { get; set; }

        public string Address { get; set; }

        /// <summary>
        /// UTC; null when the answer gave none.
        /// </summary>
        public DateTime? ValidUntil { get; set; }
    }
}
