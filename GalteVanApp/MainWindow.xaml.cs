using System.Windows;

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
        }
    }
}
