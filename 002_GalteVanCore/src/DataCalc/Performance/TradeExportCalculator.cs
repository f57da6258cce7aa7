/*
 * Pairs each non-null trade with the running total of profits up to and including it, lazily and
 * in input order; a null sequence yields nothing.
 */
using System.Collections.Generic;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataCalc.Performance
{
    public static class TradeExportCalculator
    {
        public static IEnumerable<(ITrade Trade, double NetCumulativeProfit)> WithNetCumulativeProfit(
            IEnumerable<ITrade>? trades)
        {
            if (trades == null)
            {
                yield break;
            }

            double cumulativeProfit = 0;
            foreach (ITrade trade in trades)
            {
                // Null trades are skipped and add nothing to the running total.
                if (trade == null)
                {
                    continue;
                }

                cumulativeProfit += trade.Profit;
                yield return (trade, cumulativeProfit);
            }
        }
    }
}
