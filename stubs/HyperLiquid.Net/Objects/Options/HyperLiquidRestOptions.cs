// Stand-in for HyperLiquid.Net (not served here): REST client settings. GalteVan sets them in the
// client's configure callback, the builder and environment ones by property name.

using CryptoExchange.Net.Authentication;

namespace HyperLiquid.Net.Objects.Options
{
    public class HyperLiquidRestOptions
    {
        public HyperLiquidEnvironment Environment { get; set; } = HyperLiquidEnvironment.Live;

        /// <summary>
        /// Signs the /exchange actions; without it they fail with an error result.
        /// </summary>
        public ApiCredentials ApiCredentials { get; set; }

        /// <summary>
        /// When set, order actions carry "builder": {"b": address, "f": fee in tenths of a basis point}.
        /// </summary>
        public string BuilderAddress { get; set; }

        /// <summary>
        /// The builder fee in percent: 0.1 is 0.1 %, sent as "f": 100.
        /// </summary>
        public decimal? BuilderFeePercentage { get; set; }
    }
}
