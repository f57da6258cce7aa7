// Stand-in for HyperLiquid.Net (not served here): one perpetual of the info "meta" universe
// ({name, szDecimals, maxLeverage, onlyIsolated, isDelisted}). Written from the GalteVan callers; the
// fields past Name and IsDelisted are the ones its instrument keeps (size decimals, leverage limits,
// asset index).

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidFuturesSymbol
    {
        public string Name { get; set; }

        /// <summary>
        /// Position in the universe: the asset id in actions.
        /// </summary>
        public int Index { get; set; }

        public int SizeDecimals { get; set; }

        public int MaxLeverage { get; set; }

        public bool OnlyIsolated { get; set; }

        public bool IsDelisted { get; set; }
    }
}
