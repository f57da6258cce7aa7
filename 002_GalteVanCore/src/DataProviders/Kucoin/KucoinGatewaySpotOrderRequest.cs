using System;

namespace GalteVan.Core.DataProviders.Kucoin
{
    /// <summary>
    /// Stable KuCoin Spot order-submission envelope. The gateway owns the OAuth secret and signature;
    /// every materialized submission attempt must therefore retain its original clientOid.
    /// </summary>
    public sealed class KucoinGatewaySpotOrderRequest
    {
        /// <summary>
        /// This must stay the same across retries for the gateway to recognize a resubmission.
        /// </summary>
        public string ClientOid { get; init; } = null!;
        public string Symbol { get; init; } = null!;
        public string Side { get; init; } = null!;
        public string Type { get; init; } = null!;
        public decimal? Size { get; init; }
        public decimal? Funds { get; init; }
        public decimal? Price { get; init; }
        public string? TimeInForce { get; init; }
        public string? Stop { get; init; }
        public decimal? StopPrice { get; init; }

        public void Validate()
        {
            // A clientOid with leading or trailing whitespace is rejected rather than trimmed, so
            // it cannot drift between attempts.
            if (string.IsNullOrWhiteSpace(ClientOid) || !string.Equals(ClientOid, ClientOid.Trim(), StringComparison.Ordinal))
                throw new InvalidOperationException("A stable clientOid is required for KuCoin Spot gateway submission.");
        }
    }
}
