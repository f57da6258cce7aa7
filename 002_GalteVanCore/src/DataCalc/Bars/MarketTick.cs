/*
 * A single trade carrying a time, price and volume split into bid and ask, with conversions to and
 * from the chart's candle type. Builders use ToCandle to push ticks through the same path as base
 * bars.
 */
using System;
using GalteVan.Chart.Interfaces;

namespace GalteVan.Core.DataCalc.Bars
{
    public sealed class MarketTick
    {
        public DateTime Time { get; init; }

        public double Price { get; init; }

        public double Volume { get; init; }

        public double BidVolume { get; init; }

        public double AskVolume { get; init; }

        public int? TradeCount { get; init; }

        public bool IsAggVolume { get; init; }

        /// <summary>
        /// Takes the candle's open time and close price; open, high and low are dropped, so a round
        /// trip yields a flat candle at the close.
        /// </summary>
        public static MarketTick FromCandle(ICandle candle)
        {
            return new MarketTick
            {
                Time = candle.t,
                Price = candle.C,
                Volume = candle.V,
                BidVolume = candle.BidVolume,
                AskVolume = candle.AskVolume,
                TradeCount = candle.TradeCount,
                IsAggVolume = candle.IsAggVolume
            };
        }

        /// <summary>
        /// Open, high, low and close all equal the price and both times equal the tick time, giving
        /// a zero-range bar that is already marked closed.
        /// </summary>
        public ICandle ToCandle()
        {
            return new GalteVan.Chart.Classes.Candle
            {
                t = Time,
                ct = Time,
                O = Price,
                H = Price,
                L = Price,
                C = Price,
                V = Volume,
                BidVolume = BidVolume,
                AskVolume = AskVolume,
                TradeCount = TradeCount,
                IsAggVolume = IsAggVolume,
                IsClosed = true
            };
        }
    }
}
