/*
 * Shows an instrument object through bindings; OK only closes the dialog with a true result.
 */
using GalteVan.Core.UI.Controls;

namespace GalteVan.Core.UI.Windows
{
    /// <summary>
    /// Interaction logic for InstrumentWindow.xaml
    /// </summary>
    public partial class InstrumentWindow
    {
        public InstrumentWindow(object instrument)
        {
            // The context is assigned before the XAML loads, so bindings resolve against the
            // instrument from the start.
            DataContext = instrument;
            InitializeComponent();
        }

        void btnOKClick(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
