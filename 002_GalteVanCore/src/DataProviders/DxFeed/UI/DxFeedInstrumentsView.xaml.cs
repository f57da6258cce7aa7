/*
 * Code-behind for the dxFeed instruments control. It loads its XAML and, whenever its data context
 * becomes a DxFeedInstrumentManager, keeps a reference to that manager.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalteVan.Core.DataProviders.DxFeed.UI
{
  public partial class DxFeedInstrumentsView : UserControl
  {
    private DxFeedInstrumentManager _instrumentManager;

    public DxFeedInstrumentsView()
    {
      InitializeComponent();

      DataContextChanged += DxFeedInstrumentsView_DataContextChanged;
    }

    private void DxFeedInstrumentsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      // Any other new data context, including null, leaves the previously stored manager in place.
      if (e.NewValue is DxFeedInstrumentManager manager)
      {
        _instrumentManager = manager;
      }
    }
  }
}
