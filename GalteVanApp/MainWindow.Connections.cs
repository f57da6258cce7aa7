using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalteVan.Core.DataProviders.Common;

namespace GalteVan
{
    /// <summary>
    /// The main window's join of the connection dialog: Connections > New connection... makes a
    /// connection (the session then lists it); a connection's Edit... changes its name and options,
    /// which it uses from its next connect.
    /// </summary>
    public partial class MainWindow
    {
        private void NewConnection_Click(object sender, RoutedEventArgs e)
        {
            new ConnectionWindow { Owner = this }.ShowDialog();
        }

        private void EditConnection_Click(object sender, RoutedEventArgs e)
        {
            var connection = ConnectionOf(sender);
            if (connection == null)
                return;

            if (new ConnectionWindow(new ConnectionEditor(connection)) { Owner = this }.ShowDialog() == true)
                ConnectionList.Items.Refresh();
        }

        /// <summary>
        /// Edit... is offered only for a connection whose provider has a connection class (the
        /// providers New connection... lists), not for the session's Backtest or Playback.
        /// </summary>
        private void ConnectionMenu_Opened(object sender, RoutedEventArgs e)
        {
            var menu = (ContextMenu)sender;
            var connection = menu.DataContext as ConnectionBase;
            var edit = menu.Items.OfType<MenuItem>().Single(item => Equals(item.Tag, "Edit"));
            edit.Visibility = connection != null && ConnectionEditor.Providers().Any(provider => provider.Code == connection.DataProvider)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }
}
