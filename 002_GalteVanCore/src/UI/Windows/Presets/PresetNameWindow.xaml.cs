/*
 * Dialog whose controls bind to the supplied view model. The button only closes it with a true
 * result, so reading the entered values is left to the caller.
 */
using GalteVan.Core.ViewModels;

namespace GalteVan.Core.UI.Windows.Presets
{
    /// <summary>
    /// Interaction logic for PresetNameWindow.xaml
    /// </summary>
    public partial class PresetNameWindow
    {
        public PresetNameWindow(ViewModelBase viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        void ButtonBase_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
