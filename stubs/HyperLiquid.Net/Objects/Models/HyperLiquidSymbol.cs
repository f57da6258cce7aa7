// Stand-in for HyperLiquid.Net (not served here): one spot market of the info "spotMeta" universe.
// Written from the GalteVan callers.

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidSymbol
    {
        /// <summary>
        /// "name": "PURR/USDC" or "@107".
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// "index": its asset id in actions is 10000 + this.
        /// </summary>
        public int SpotIndex { get; set; }

        /// <summary>
        /// "szDecimals" of the base token.
        /// </summary>
        public int SizeDecimals { get; set; }
    }
}
