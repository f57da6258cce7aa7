using System.Windows;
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
    }
}
