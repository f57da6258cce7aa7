/*
 * Code-behind for the CQG instrument list view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace GalteVan.Core.DataProviders.CQG.UI;

public partial class CQGInstrumentListView
{
    public CQGInstrumentListView()
    {
        InitializeComponent();
    }
}
