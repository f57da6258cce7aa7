using System;
using System.Threading.Tasks;
using System.Windows;

namespace GalteVan
{
    /// <summary>
    /// The main window's join of the marketplace: Marketplace > Agents opens the marketplace
    /// window; its publishers and followers stop when the main window closes.
    /// </summary>
    public partial class MainWindow
    {
        private MarketplaceWindow _marketplace;

        private void Marketplace_Click(object sender, RoutedEventArgs e)
        {
            _marketplace ??= new MarketplaceWindow { Owner = this };
            _marketplace.Show();
            _marketplace.Activate();
        }

        /// <summary>
        /// Followers flatten what their agent holds as they stop; bounded so a stop that never
        /// completes cannot keep the program open.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (_marketplace != null)
                Task.Run(_marketplace.StopAllAsync).Wait(TimeSpan.FromSeconds(30));
            base.OnClosed(e);
        }
    }
}
