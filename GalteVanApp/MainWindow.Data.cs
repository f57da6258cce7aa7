using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalteVan.Core.Classes;
using GalteVan.Core.DataProviders.Hyperliquid.Archive;
using GalteVan.Core.DataProviders.Kucoin.Archive;
using GalteVan.Core.Helpers;

namespace GalteVan
{
    /// <summary>
    /// The main window's joins of the archive builds: Data > Build KuCoin / Hyperliquid archive
    /// candles ask for the symbol, the UTC days and the data provider the candles are stored for,
    /// then run the build, which logs its outcome.
    /// </summary>
    public partial class MainWindow
    {
        private async void KucoinArchiveBuild_Click(object sender, RoutedEventArgs e)
        {
            const string title = "KuCoin archive candles";
            var symbol = await DialogHelper.ShowInput("Symbol (BTC-USDT for spot, XBTUSDTM for futures)", title);
            if (string.IsNullOrWhiteSpace(symbol))
                return;

            var market = await DialogHelper.ShowInput("Market (Spot or Futures)", title, nameof(KucoinArchiveMarket.Spot));
            if (!Enum.TryParse<KucoinArchiveMarket>(market, true, out var archiveMarket))
                return;

            var range = await AskArchiveRange(title, "Kucoin");
            if (range != null)
                await KucoinArchiveDataBuilder.BuildFromMenuAsync(symbol.Trim(), archiveMarket, range.Value.Start, range.Value.End, range.Value.DataProviderId);
        }

        private async void HyperliquidArchiveBuild_Click(object sender, RoutedEventArgs e)
        {
            const string title = "Hyperliquid archive candles";
            var symbol = await DialogHelper.ShowInput("Symbol (BTC)", title);
            if (string.IsNullOrWhiteSpace(symbol))
                return;

            var range = await AskArchiveRange(title, "Hyperliquid");
            if (range != null)
                await HyperliquidArchiveCandleBuilder.BuildFromMenuAsync(symbol.Trim(), range.Value.Start, range.Value.End, range.Value.DataProviderId);
        }

        /// <summary>
        /// The first and last UTC day (the last to its end) and the data provider the candles are
        /// stored for, the builder's own offered; null when cancelled or not read.
        /// </summary>
        private static async Task<(DateTime Start, DateTime End, int DataProviderId)?> AskArchiveRange(string title, string providerCode)
        {
            const DateTimeStyles utc = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
            var days = (await DialogHelper.ShowInput("First and last day, UTC (yyyy-MM-dd yyyy-MM-dd)", title))?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (days?.Length != 2 ||
                !DateTime.TryParseExact(days[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, utc, out var start) ||
                !DateTime.TryParseExact(days[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, utc, out var last))
            {
                await DialogHelper.ShowWarning("Enter the first and last day as yyyy-MM-dd yyyy-MM-dd.");
                return null;
            }

            int ownProviderId;
            using (var context = Session.Instance.DbContextFactory.GetContext())
                ownProviderId = context.DataProviders.First(provider => provider.Code == providerCode).Id;
            var provider = await DialogHelper.ShowInput("Data provider id the candles are stored for", title, ownProviderId.ToString(CultureInfo.InvariantCulture));
            if (!int.TryParse(provider, out var dataProviderId))
                return null;

            return (start, last.AddDays(1).AddTicks(-1), dataProviderId);
        }
    }
}
