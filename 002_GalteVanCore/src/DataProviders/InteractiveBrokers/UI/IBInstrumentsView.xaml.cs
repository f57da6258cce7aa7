/*
 * Code-behind that, when an InteractiveBrokers connection is set as DataContext, replaces it with
 * a new instrument manager built on that connection.
 */
using System.Windows;
using System.Windows.Controls;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.InteractiveBrokers.UI;

namespace GalteVan.Core.DataProviders.InteractiveBrokers.UI
{
    public partial class IBInstrumentsView : UserControl
    {
        private InteractiveBrokersInstrumentManager _instrumentManager;

        public IBInstrumentsView()
        {
            InitializeComponent();

            DataContextChanged += IBInstrumentsView_DataContextChanged;
        }

        private void IBInstrumentsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is InteractiveBrokers connection)
            {
                _instrumentManager = new InteractiveBrokersInstrumentManager(connection);
                // Assigning DataContext here raises DataContextChanged again, but the new value is
                // the manager rather than a connection, so the type check ends the chain; each
                // connection that arrives gets a fresh manager.
                DataContext = _instrumentManager;
            }
        }
    }
}
