/*
 * Dialog bound directly to the caller's list of grid column descriptions, so bound edits change
 * those same objects. OK only closes it with a true result.
 */
using System.Collections.Generic;
using GalteVan.Core.Classes;

namespace GalteVan.Core.UI.Windows
{
    /// <summary>
    /// Interaction logic for ViewSettingsWindow.xaml
    /// </summary>
    public partial class ViewSettingsWindow
    {
        public ViewSettingsWindow(List<GridColumnInfo> columnInfos)
        {
            InitializeComponent();
            DataContext = columnInfos;
        }

        void ButtonOKClick(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
