/*
 * Code-behind for the instrument view; its constructor only loads the XAML through
 * InitializeComponent.
 */
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace GalteVan.Core.DataProviders.Common.UI;

public partial class GenericProviderInstrumentsView : UserControl
{
    public GenericProviderInstrumentsView()
    {
        InitializeComponent();
    }
}
