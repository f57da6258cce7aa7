/*
 * Code-behind for a UserControl that does nothing beyond letting InitializeComponent load its XAML
 * layout.
 */
using System.Windows;
using System.Windows.Controls;
using GalteVan.Core.UI.Controls;

namespace GalteVan.Core.DataProviders.InteractiveBrokers.UI
{
    public partial class IBInstrumentListView : UserControl
    {
        public IBInstrumentListView()
        {
            InitializeComponent();
        }
    }
}
