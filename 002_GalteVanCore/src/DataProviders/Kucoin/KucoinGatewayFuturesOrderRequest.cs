using System;

namespace GalteVan.Core.DataProviders.Kucoin
{
    /// <summary>
    /// Stable KuCoin Futures order-submission envelope. The gateway owns the OAuth secret and signature;
    /// every materialized submission attempt must therefore retain its original clientOid.
    /// </summary>
    public sealed class KucoinGatewayFuturesOrderRequest
    {
        public string ClientOid { get; init; } = null!;
        public string Symbol { get; init; } = null!;
        public string Side { get; init; } = null!;
        public string Type { get; init; } = null!;
        /// <summary>
        /// Futures size is a whole number of units (long), unlike the decimal spot size.
        /// </summary>
        public long Size { get; init; }
        public decimal? Price { get; init; }
        public int Leverage { get; init; }
        public string MarginMode { get; init; } = null!;
        public string? PositionSide { get; init; }
        public bool ReduceOnly { get; init; }
        public string? TimeInForce { get; init; }
        public string? Stop { get; init; }
        public string? StopPriceType { get; init; }
        public decimal? StopPrice { get; init; }

        public void Validate()
        {
            // A clientOid with leading or trailing whitespace is rejected rather than trimmed, so
            // every retry carries exactly the same id.
            if (string.IsNullOrWhiteSpace(ClientOid) || !string.Equals(ClientOid, ClientOid.Trim(), StringComparison.Ordinal))
                throw new InvalidOperationException("A stable clientOid is required for KuCoin Futures gateway submission.");
        }
    }
}
