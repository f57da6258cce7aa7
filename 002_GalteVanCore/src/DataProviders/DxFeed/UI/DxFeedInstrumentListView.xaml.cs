/*
 * Code-behind for a user control whose constructor only loads its XAML-defined layout.
 */
using System.Windows.Controls;
using GalteVan.Core.UI.Controls;

namespace GalteVan.Core.DataProviders.DxFeed.UI
{
  public partial class DxFeedInstrumentListView : UserControl
  {
    public DxFeedInstrumentListView()
    {
      InitializeComponent();
    }
  }
}
