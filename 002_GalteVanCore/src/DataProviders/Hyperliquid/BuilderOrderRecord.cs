using System;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    /// <summary>
    /// One order as the builder-fee estimate saw it: its notional (price times size) and the fee
    /// expected on it.
    /// </summary>
    public sealed class BuilderOrderRecord
    {
        /// <summary>
        /// UTC.
        /// </summary>
        public DateTime Timestamp { get; set; }

        public string UserAddress { get; set; }

        public string Market { get; set; }

        public string Side { get; set; }

        public decimal Price { get; set; }

        public decimal Size { get; set; }

        public decimal Notional { get; set; }

        public decimal ExpectedFee { get; set; }
    }
}
