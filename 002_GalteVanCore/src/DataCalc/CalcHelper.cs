/*
 * Computes the money result of one closed trade from its entry and exit prices, side, quantity and
 * an optional contract multiplier.
 */
using GalteVan.Core.Enums;
using System;

namespace GalteVan.Core.DataCalc
{
    public static class CalcHelper
    {
        public static double CalcTradeProfit(double entryPrice, double exitPrice, MarketPosition mp,
            double qnt, Double? multiplier)
        {
            double tradeProfit = 0;
            if (mp == MarketPosition.Long)
            {
                tradeProfit = (exitPrice - entryPrice) * qnt;
            }

            if (mp == MarketPosition.Short)
            {
                tradeProfit = (entryPrice - exitPrice) * qnt;
            }

            // A null multiplier counts as 1. For example, Long with entry 100, exit 105, qty 2 and
            // multiplier 50 gives (105-100)*2*50 = 500. Any side other than Long or Short returns
            // 0.
            return tradeProfit * (multiplier ?? 1);
        }
    }
}
