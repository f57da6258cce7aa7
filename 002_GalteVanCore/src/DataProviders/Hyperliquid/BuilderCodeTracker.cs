using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    /// <summary>
    /// Estimates builder fees from a fixed basis-point rate and builds the daily revenue file
    /// address for one builder wallet.
    /// </summary>
    public sealed class BuilderCodeTracker
    {
        public BuilderCodeTracker(string builderAddress, int builderFeeBps)
        {
            BuilderAddress = builderAddress;
            BuilderFeeBps = builderFeeBps;
        }

        public string BuilderAddress { get; }

        public int BuilderFeeBps { get; }

        /// <summary>
        /// Comes from the shared settings and never looks at this instance's BuilderAddress.
        /// </summary>
        public bool IsConfigured => HyperliquidSettings.IsBuilderConfigured;

        /// <summary>
        /// Uses the configured builder fee rate to calculate the estimated builder fee for an order.
        /// </summary>
        public BuilderOrderRecord EstimateOrder(
            string userAddress,
            string market,
            string side,
            decimal price,
            decimal size)
        {
            // The fee is price * size * bps / 10,000. For example, 2,000 * 0.5 gives a notional of
            // 1,000, and at 5 bps the fee is 0.5. Decimal keeps this exact, and zero or negative
            // inputs pass through unchecked.
            decimal notional = price * size;

            return new BuilderOrderRecord
            {
                Timestamp = DateTime.UtcNow,
                UserAddress = userAddress,
                Market = market,
                Side = side,
                Price = price,
                Size = size,
                Notional = notional,
                ExpectedFee = notional * BuilderFeeBps / 10_000m
            };
        }

        /// <summary>
        /// Constructs the URI for downloading the daily builder revenue CSV file based on the provided date and network type (mainnet or testnet).
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public Uri GetDailyRevenueCsvUri(DateTime date, bool testnet)
        {
            // Only the shared settings are checked here, and the same exception is thrown on
            // mainnet and on testnet.
            if (!IsConfigured)
            {
                throw new InvalidOperationException("Hyperliquid builder wallet is not configured.");
            }

            string network = testnet ? "Testnet" : "Mainnet";
            // The date is formatted as given, without a time zone shift, so the calendar day the
            // caller passed picks the file whatever its kind. The invariant
            // culture keeps the yyyyMMdd digits fixed.
            string formattedDate = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

            // The builder address is inserted exactly as stored, without normalizing its case.
            return new Uri($"https://stats-data.hyperliquid.xyz/{network}/builder_fills/{BuilderAddress}/{formattedDate}.csv.lz4");
        }
    }

    /// <summary>
    /// Daily/aggregated builder revenue stats.
    /// </summary>
    public sealed class BuilderRevenueStats
    {
        /// <summary>
        /// The start date of the revenue period covered by this object.
        /// </summary>
        public DateTime PeriodStart { get; set; }

        /// <summary>
        /// The end date of the revenue period covered by this object.
        /// </summary>
        public DateTime PeriodEnd { get; set; }

        /// <summary>
        /// The total trading volume tracked for builder code orders.
        /// </summary>
        public decimal TotalVolume { get; set; }

        /// <summary>
        /// The total builder fees collected for builder code orders
        /// </summary>
        public decimal TotalFees { get; set; }

        /// <summary>
        /// The total number of trades tracked for builder code orders.
        /// </summary>
        public int TradeCount { get; set; }

        /// <summary>
        /// A list of individual order records tracked.
        /// </summary>
        public List<BuilderOrderRecord> Orders { get; set; } = new();
    }
}
