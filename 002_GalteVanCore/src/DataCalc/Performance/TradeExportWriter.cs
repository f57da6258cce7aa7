using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataCalc.Performance
{
    /// <summary>
    /// Writes a strategy's trades as CSV: one row per trade with its net cumulative profit, into a
    /// file of the folder named from the performance name and the time of the export.
    /// </summary>
    public static class TradeExportWriter
    {
        private const string Header = "Trade,Market position,Quantity,Entry time,Entry bar,Entry price,Exit time,Exit bar,Exit price,Commission,Profit,Net cumulative profit,Fill model,Intrabar ambiguous,Liquidated";

        /// <summary>
        /// Returns the path of the file written. Numbers and times are written in the invariant
        /// culture.
        /// </summary>
        public static string Write(string folder, string performanceName, IEnumerable<ITrade> trades, DateTime timestamp)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, TradeExportFileNameBuilder.Create(performanceName, timestamp));
            var builder = new StringBuilder().AppendLine(Header);
            foreach (var (trade, netCumulativeProfit) in TradeExportCalculator.WithNetCumulativeProfit(trades))
            {
                builder.AppendLine(string.Join(",",
                    trade.Id.ToString(CultureInfo.InvariantCulture),
                    trade.MarketPosition.ToString(),
                    Number(trade.ExitQuantity),
                    Time(trade.EntryTime),
                    trade.EntryBar.ToString(CultureInfo.InvariantCulture),
                    Number(trade.EntryPrice),
                    Time(trade.ExitTime),
                    trade.ExitBar.ToString(CultureInfo.InvariantCulture),
                    Number(trade.ExitPrice),
                    Number(trade.Commission),
                    Number(trade.Profit),
                    Number(netCumulativeProfit),
                    trade.HistoricalFillModel ?? string.Empty,
                    trade.IntrabarAmbiguous ? "yes" : "no",
                    trade.Liquidated ? "yes" : "no"));
            }

            File.WriteAllText(path, builder.ToString());
            return path;
        }

        private static string Number(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);

        private static string Time(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }
}
