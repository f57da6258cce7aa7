// Stand-in for MahApps.Metro's MetroWindow (the MahApps.Metro package is not served here).
// A plain WPF Window that carries the title-bar and glow settings GalteVan sets on it. The window
// keeps the system chrome, so these values are stored for styles and templates to read; they do
// not redraw the title bar themselves.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty TitleTemplateProperty = DependencyProperty.Register(
            nameof(TitleTemplate), typeof(DataTemplate), typeof(MetroWindow), new PropertyMetadata(null));

        public static readonly DependencyProperty TitleCharacterCasingProperty = DependencyProperty.Register(
            nameof(TitleCharacterCasing), typeof(CharacterCasing), typeof(MetroWindow),
            new PropertyMetadata(CharacterCasing.Normal));

        public static readonly DependencyProperty ShowIconOnTitleBarProperty = DependencyProperty.Register(
            nameof(ShowIconOnTitleBar), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true));

        public static readonly DependencyProperty TryToBeFlickerFreeProperty = DependencyProperty.Register(
            nameof(TryToBeFlickerFree), typeof(bool), typeof(MetroWindow), new PropertyMetadata(false));

        public static readonly DependencyProperty WindowTitleBrushProperty = DependencyProperty.Register(
            nameof(WindowTitleBrush), typeof(Brush), typeof(MetroWindow), new PropertyMetadata(null));

        public static readonly DependencyProperty NonActiveWindowTitleBrushProperty = DependencyProperty.Register(
            nameof(NonActiveWindowTitleBrush), typeof(Brush), typeof(MetroWindow), new PropertyMetadata(null));

        public static readonly DependencyProperty TitleForegroundProperty = DependencyProperty.Register(
            nameof(TitleForeground), typeof(Brush), typeof(MetroWindow), new PropertyMetadata(null));

        public static readonly DependencyProperty GlowBrushProperty = DependencyProperty.Register(
            nameof(GlowBrush), typeof(Brush), typeof(MetroWindow), new PropertyMetadata(null));

        public DataTemplate TitleTemplate
        {
            get => (DataTemplate)GetValue(TitleTemplateProperty);
            set => SetValue(TitleTemplateProperty, value);
        }

        public CharacterCasing TitleCharacterCasing
        {
            get => (CharacterCasing)GetValue(TitleCharacterCasingProperty);
            set => SetValue(TitleCharacterCasingProperty, value);
        }

        public bool ShowIconOnTitleBar
        {
            get => (bool)GetValue(ShowIconOnTitleBarProperty);
            set => SetValue(ShowIconOnTitleBarProperty, value);
        }

        public bool TryToBeFlickerFree
        {
            get => (bool)GetValue(TryToBeFlickerFreeProperty);
            set => SetValue(TryToBeFlickerFreeProperty, value);
        }

        public Brush WindowTitleBrush
        {
            get => (Brush)GetValue(WindowTitleBrushProperty);
            set => SetValue(WindowTitleBrushProperty, value);
        }

        public Brush NonActiveWindowTitleBrush
        {
            get => (Brush)GetValue(NonActiveWindowTitleBrushProperty);
            set => SetValue(NonActiveWindowTitleBrushProperty, value);
        }

        public Brush TitleForeground
        {
            get => (Brush)GetValue(TitleForegroundProperty);
            set => SetValue(TitleForegroundProperty, value);
        }

        public Brush GlowBrush
        {
            get => (Brush)GetValue(GlowBrushProperty);
            set => SetValue(GlowBrushProperty, value);
        }
    }
}
