using System.Windows;
using GalteVan.Core.Controllers;

namespace GalteVan
{
    /// <summary>
    /// The main window: the menu that reaches the program's windows and the log list.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            LogList.ItemsSource = LogController.Instance.LogList;
        }
    }
}
