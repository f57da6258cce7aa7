using System.Windows;
using GalteVan.Core.Controllers;
using GalteVan.Core.Services;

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

        /// <summary>
        /// The machine, runtime and render facts a support request needs (remote session, WPF render tier).
        /// </summary>
        private void SupportInfo_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(this, string.Join(Environment.NewLine, ChartRenderEnvironmentService.FormatSupportLines()), "Support info");
        }
    }
}
