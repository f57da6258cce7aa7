// Stand-in for MahApps.Metro's MetroDialogSettings (the MahApps.Metro package is not served here).
// The settings DialogManager reads when it builds an input or progress dialog.
using System.Windows;

namespace MahApps.Metro.Controls.Dialogs
{
    public class MetroDialogSettings
    {
        /// <summary>
        /// Fades the dialog in when it opens.
        /// </summary>
        public bool AnimateShow { get; set; } = true;

        /// <summary>
        /// Fades the dialog out before it closes.
        /// </summary>
        public bool AnimateHide { get; set; } = true;

        public MetroDialogColorScheme ColorScheme { get; set; } = MetroDialogColorScheme.Theme;

        /// <summary>
        /// Which button takes keyboard focus when the dialog opens (the input dialog focuses its
        /// text box instead).
        /// </summary>
        public MessageDialogResult DefaultButtonFocus { get; set; } = MessageDialogResult.Affirmative;

        /// <summary>
        /// NaN keeps the font size the dialog inherits.
        /// </summary>
        public double DialogTitleFontSize { get; set; } = double.NaN;

        /// <summary>
        /// NaN keeps the font size the dialog inherits.
        /// </summary>
        public double DialogMessageFontSize { get; set; } = double.NaN;

        public string AffirmativeButtonText { get; set; } = "OK";

        public string NegativeButtonText { get; set; } = "Cancel";

        /// <summary>
        /// Text the input dialog's box starts with.
        /// </summary>
        public string DefaultText { get; set; } = string.Empty;

        /// <summary>
        /// Merged into the dialog's resources, so its MahApps.Brushes.* keys override the
        /// application's.
        /// </summary>
        public ResourceDictionary CustomResourceDictionary { get; set; }
    }
}
