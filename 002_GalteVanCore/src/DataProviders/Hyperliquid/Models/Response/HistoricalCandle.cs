/*
 * Holds one candle of a coin's price history; values the source does not give stay null, and the
 * constructor fills both strings and marks the candle closed.
 */
using System;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.Hyperliquid.Models.Response
{
    public class HistoricalCandle : IHistoricalCandle
    {
        /// <summary>
        /// The coin, as the exchange names it ("BTC", "PURR/USDC", "@107")
        /// </summary>
        public string Symbol { get; set; }

        public DateTime EventTime { get; set; }
        public DateTime Time { get; set; }
        public DateTime CloseTime { get; set; }
        public string Sequence { get; set; }
        public int? Count { get; set; }
        public double? Open { get; set; }
        public double? High { get; set; }
        public double? Low { get; set; }
        public double? Close { get; set; }
        public double? Volume { get; set; }
        public double? VWAP { get; set; }
        public int? BidVolume { get; set; }
        public int? AskVolume { get; set; }
        public double? ImpVolatility { get; set; }
        public long? OpenInterest { get; set; }
        public bool IsClosed { get; set; }

        public HistoricalCandle()
        {
            // Empty rather than null, so reading Symbol or Sequence on a fresh candle needs no
            // null check.
            Symbol = string.Empty;
            Sequence = string.Empty;
            // A new candle counts as a finished bar until a caller sets IsClosed to false.
            IsClosed = true;
        }
    }
}
