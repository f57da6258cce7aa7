// Stand-in for MahApps.Metro's MetroDialogColorScheme (the MahApps.Metro package is not served here).
namespace MahApps.Metro.Controls.Dialogs
{
    public enum MetroDialogColorScheme
    {
        /// <summary>
        /// The dialog takes its colors from the theme brush keys (MahApps.Brushes.*).
        /// </summary>
        Theme
    }
}
