// Stand-in for MahApps.Metro's MessageDialogResult (the MahApps.Metro package is not served here).
namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogResult
    {
        Negative,
        Affirmative,
        FirstAuxiliary
    }
}
