/*
 * Shows modal prompts in two ways: message, warning, error, confirmation and question prompts use
 * a MetroWindow built in code, while input and progress prompts go through MahApps' DialogManager
 * on a MetroWindow that is already open. The async and Sync entry points all reach
 * ShowThemedDialog on the application's dispatcher thread. Off that thread, the async entry points
 * queue the call and the Sync ones block until it returns. Colours come from application resources
 * by key, cloned and frozen, or from fixed fallbacks. Text colour is chosen from the background's
 * luminance. No state survives between calls, because each dialog builds its own brushes, style
 * and resource dictionary.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System.Windows.Media;

namespace GalteVan.Core.Helpers
{
    public static class DialogHelper
    {
        /// <summary>
        /// On the UI thread the returned task is already complete, because ShowThemedDialog blocks
        /// inside ShowDialog until the user closes the window. The OK result is discarded, as it is
        /// in ShowError and ShowWarning.
        /// </summary>
        public static async Task ShowMessage(string message, string title = "Information")
        {
            await ShowThemedDialogAsync(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static async Task ShowError(string message, string title = "Error")
        {
            await ShowThemedDialogAsync(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static async Task ShowWarning(string message, string title = "Warning")
        {
            await ShowThemedDialogAsync(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Only the Yes button yields true. No, and closing the window from its title bar (which
        /// ShowThemedDialog reports as Cancel), both yield false.
        /// </summary>
        public static async Task<bool> ShowConfirmation(string message, string title = "Confirm")
        {
            var result = await ShowThemedDialogAsync(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
            return result == MessageBoxResult.Yes;
        }

        public static async Task<MessageDialogResult> ShowQuestion(
            string message,
            string title = "Question")
        {
            var result = await ShowThemedDialogAsync(message, title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            // Cancel and a title-bar close both arrive here as Cancel, so both map to
            // FirstAuxiliary rather than Negative.
            return result switch
            {
                MessageBoxResult.Yes => MessageDialogResult.Affirmative,
                MessageBoxResult.No => MessageDialogResult.Negative,
                _ => MessageDialogResult.FirstAuxiliary
            };
        }

        /// <summary>
        /// Returns null without showing anything when no MetroWindow can be found, because
        /// DialogManager dialogs are drawn inside a host MetroWindow rather than as separate
        /// windows.
        /// </summary>
        public static async Task<string?> ShowInput(
            string message,
            string title = "Input",
            string defaultValue = "")
        {
            var window = GetMetroWindow();
            if (window != null)
            {
                var settings = GetDialogSettings();
                // Pre-fills the input box; an empty defaultValue leaves it blank.
                settings.DefaultText = defaultValue;

                return await DialogManager.ShowInputAsync(window, title, message, settings);
            }

            return null;
        }

        /// <summary>
        /// The caller owns the returned controller and must close it through that controller. A
        /// null result means no MetroWindow was available, so no dialog is showing.
        /// </summary>
        public static async Task<ProgressDialogController?> ShowProgress(
            string message,
            string title = "Please wait...")
        {
            var window = GetMetroWindow();
            if (window != null)
            {
                var settings = GetDialogSettings();
                settings.AnimateShow = true;
                settings.AnimateHide = true;

                // The false argument makes the progress dialog non-cancelable, so the user cannot
                // dismiss it from the dialog itself.
                return await DialogManager.ShowProgressAsync(window, title, message, false, settings);
            }

            return null;
        }

        /// <summary>
        /// Off the dispatcher thread, InvokeAsync queues ShowThemedDialog and the task completes
        /// with its result once the window closes. On the dispatcher thread, or with no Application
        /// at all, it runs inline and returns an already completed task.
        /// </summary>
        private static Task<MessageBoxResult> ShowThemedDialogAsync(
            string message,
            string title,
            MessageBoxButton button,
            MessageBoxImage icon)
        {
            // Application.Current is null outside a running WPF application; then the call runs on
            // the caller's thread and falls through to the plain MessageBox below.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                return dispatcher.InvokeAsync(() => ShowThemedDialog(message, title, button, icon)).Task;
            }

            return Task.FromResult(ShowThemedDialog(message, title, button, icon));
        }

        /// <summary>
        /// Must run on the dispatcher thread, since it creates and shows a window. Every call
        /// builds a fresh window, layout, buttons and brushes.
        /// </summary>
        private static MessageBoxResult ShowThemedDialog(
            string message,
            string title,
            MessageBoxButton button,
            MessageBoxImage icon)
        {
            // Without a WPF Application there are no theme resources or owner windows, so the
            // standard MessageBox is used instead.
            if (System.Windows.Application.Current == null)
            {
                return MessageBox.Show(message, title, button, icon);
            }

            // GetMetroWindow prefers the active MetroWindow, then a MetroWindow main window, then
            // any MetroWindow; only when none exists does a non-Metro MainWindow become the owner.
            var ownerWindow = GetMetroWindow() ?? System.Windows.Application.Current.MainWindow;
            var windowBackground = ResolveBrush("WindowBackgroundBrush", Color.FromRgb(0x00, 0x00, 0x00));
            var panelBackground = ResolveBrush("ControlBackgroundBrush", Color.FromRgb(0x08, 0x08, 0x08));
            var borderBrush = ResolveBrush("ControlBorderBrush", Color.FromRgb(0x2D, 0x2D, 0x2D));
            // Text colour is derived from the resolved window background rather than from a text
            // resource, so it stays readable even if the theme's text brush would clash with that
            // background.
            var textBrush = ResolveReadableTextBrush(windowBackground);
            var accentBrush = ResolveBrush("HX.BrandBlueBrush", Color.FromRgb(0x00, 0xA3, 0xFF));

            // Width is fixed at 560 and SizeToContent grows only the height. A long message
            // therefore wraps and makes the window taller, never shorter than 220.
            MetroWindow? dialog = new MetroWindow
            {
                Title = title,
                MinWidth = 450,
                Width = 560,
                MaxWidth = 760,
                MinHeight = 220,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = ownerWindow != null && ownerWindow.IsVisible
                    ? WindowStartupLocation.CenterOwner
                    : WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                TitleCharacterCasing = System.Windows.Controls.CharacterCasing.Normal,
                ShowIconOnTitleBar = true,
                TryToBeFlickerFree = true,
                Background = windowBackground,
                Foreground = textBrush,
                BorderBrush = borderBrush,
                WindowTitleBrush = windowBackground,
                NonActiveWindowTitleBrush = windowBackground,
                TitleForeground = accentBrush,
                GlowBrush = borderBrush
            };

            // WPF throws when Owner is set to a window that has not been shown, so a hidden owner
            // falls back to CenterScreen with no owner, matching the startup-location choice
            // above.
            if (ownerWindow != null && ownerWindow.IsVisible && !ReferenceEquals(ownerWindow, dialog))
            {
                dialog.Owner = ownerWindow;
            }

            // Deferred to SourceInitialized because the native window handle only exists from that
            // event on; WindowBackdropHelper receives the dialog at that point.
            dialog.SourceInitialized += (_, _) =>
                WindowBackdropHelper.ApplyRoundedCorners(dialog,
                    WindowBackdropHelper.DwmWindowCornerPreference.DWMWCP_ROUND);

            // A resource reference is resolved dynamically; if the key is absent the window keeps
            // the default MetroWindow title template.
            dialog.SetResourceReference(MetroWindow.TitleTemplateProperty, "HX.MetroWindowTitleTemplate");
            // Local overrides of the system text brush keys let controls inside the dialog that
            // read system colours pick up the luminance-based text brush.
            dialog.Resources[SystemColors.ControlTextBrushKey] = textBrush;
            dialog.Resources[SystemColors.WindowTextBrushKey] = textBrush;
            dialog.Resources[SystemColors.GrayTextBrushKey] = ResolveBrush("SecondaryTextBrush", Color.FromRgb(0xB4, 0xBD, 0xC8));

            var root = new System.Windows.Controls.Grid
            {
                Margin = new Thickness(20),
                Background = panelBackground
            };
            // Sets both inherited foreground properties, so plain text elements and controls
            // beneath the grid share the readable brush.
            root.SetValue(System.Windows.Documents.TextElement.ForegroundProperty, textBrush);
            root.SetValue(System.Windows.Controls.Control.ForegroundProperty, textBrush);
            // Row 0 takes the remaining height for the message; row 1 sizes to the button panel.
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

            var text = new System.Windows.Controls.TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 20),
                Foreground = textBrush,
                Opacity = 1.0
            };
            System.Windows.Controls.Grid.SetRow(text, 0);

            var buttonPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            buttonPanel.SetValue(System.Windows.Documents.TextElement.ForegroundProperty, textBrush);
            System.Windows.Controls.Grid.SetRow(buttonPanel, 1);

            // Stays None if the window closes without a button click, for example from the
            // title-bar close button or Alt+F4.
            var result = MessageBoxResult.None;

            // Captures result and dialog from the enclosing method, so each button's click handler
            // can record its value and close this particular window.
            void AddButton(string content, MessageBoxResult buttonResult, bool isDefault = false, bool isCancel = false)
            {
                // Only the Cancel result gets the secondary style; OK, Yes and No all use the
                // primary style.
                var role = buttonResult == MessageBoxResult.Cancel ? DialogButtonRole.Cancel : DialogButtonRole.Primary;
                var dialogButton = CreateThemedButton(content, 82, role);
                dialogButton.IsDefault = isDefault;
                dialogButton.IsCancel = isCancel;
                // The left margin is added only after the first button, giving 10 units between
                // neighbours and none before the first.
                if (buttonPanel.Children.Count > 0)
                {
                    dialogButton.Margin = new Thickness(10, 0, 0, 0);
                }

                // Records the result before closing, because Close makes ShowDialog return and the
                // method reads result right after.
                dialogButton.Click += (_, _) =>
                {
                    result = buttonResult;
                    dialog.Close();
                };

                buttonPanel.Children.Add(dialogButton);
            }

            // IsDefault makes Enter press the first button. IsCancel exists only where a Cancel
            // button is added, so Escape closes only OKCancel and YesNoCancel dialogs. A value
            // outside these cases leaves the panel empty, and the window can then only be closed
            // from its title bar.
            switch (button)
            {
                case MessageBoxButton.OK:
                    AddButton("OK", MessageBoxResult.OK, isDefault: true);
                    break;
                case MessageBoxButton.OKCancel:
                    AddButton("OK", MessageBoxResult.OK, isDefault: true);
                    AddButton("Cancel", MessageBoxResult.Cancel, isCancel: true);
                    break;
                case MessageBoxButton.YesNo:
                    AddButton("Yes", MessageBoxResult.Yes, isDefault: true);
                    AddButton("No", MessageBoxResult.No);
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton("Yes", MessageBoxResult.Yes, isDefault: true);
                    AddButton("No", MessageBoxResult.No);
                    AddButton("Cancel", MessageBoxResult.Cancel, isCancel: true);
                    break;
            }

            root.Children.Add(text);
            root.Children.Add(buttonPanel);
            dialog.Content = root;

            // Blocks in a nested message loop until the window closes, so the UI keeps processing
            // messages while the caller waits.
            dialog.ShowDialog();
            // A title-bar close leaves result as None, which is reported as Cancel;
            // ShowConfirmation then returns false and ShowQuestion returns FirstAuxiliary.
            return result == MessageBoxResult.None ? MessageBoxResult.Cancel : result;
        }

        /// <summary>
        /// The first pass looks only for an active MetroWindow, the fallback is the main window if
        /// it is a MetroWindow, and the last pass takes the first MetroWindow in Windows order,
        /// active or not.
        /// </summary>
        private static MetroWindow? GetMetroWindow()
        {
            if (System.Windows.Application.Current?.Windows != null)
            {
                foreach (System.Windows.Window window in System.Windows.Application.Current.Windows)
                    if (window is MetroWindow mw && window.IsActive)
                        return mw;
            }

            if (System.Windows.Application.Current?.MainWindow is MetroWindow main)
                return main;

            if (System.Windows.Application.Current?.Windows != null)
            {
                foreach (System.Windows.Window window in System.Windows.Application.Current.Windows)
                    if (window is MetroWindow mw)
                        return mw;
            }

            return null;
        }

        /// <summary>
        /// Built fresh on each call, so setting DefaultText or animation flags on the result never
        /// leaks into another dialog.
        /// </summary>
        private static MetroDialogSettings GetDialogSettings()
        {
            return new MetroDialogSettings
            {
                AnimateShow = true,
                AnimateHide = true,
                ColorScheme = MetroDialogColorScheme.Theme,
                DefaultButtonFocus = MessageDialogResult.Affirmative,
                DialogTitleFontSize = 18,
                DialogMessageFontSize = 14,
                AffirmativeButtonText = "OK",
                NegativeButtonText = "Cancel",
                CustomResourceDictionary = CreateDialogResourceDictionary()
            };
        }

        /// <summary>
        /// Maps the resolved colours onto MahApps brush keys and system text keys, so the
        /// DialogManager dialogs match the colours of the code-built window.
        /// </summary>
        private static ResourceDictionary CreateDialogResourceDictionary()
        {
            var windowBackground = ResolveBrush("WindowBackgroundBrush", Color.FromRgb(0x00, 0x00, 0x00));
            var panelBackground = ResolveBrush("ControlBackgroundBrush", Color.FromRgb(0x08, 0x08, 0x08));
            var borderBrush = ResolveBrush("ControlBorderBrush", Color.FromRgb(0x2D, 0x2D, 0x2D));
            var textBrush = ResolveReadableTextBrush(windowBackground);
            var accentBrush = ResolveBrush("HX.BrandBlueBrush", Color.FromRgb(0x00, 0xA3, 0xFF));

            return new ResourceDictionary
            {
                ["MahApps.Brushes.ThemeBackground"] = windowBackground,
                ["MahApps.Brushes.Dialog.Background"] = windowBackground,
                ["MahApps.Brushes.Control.Background"] = panelBackground,
                ["MahApps.Brushes.Control.Border"] = borderBrush,
                ["MahApps.Brushes.Text"] = textBrush,
                ["MahApps.Brushes.LabelText"] = textBrush,
                ["MahApps.Brushes.ThemeForeground"] = textBrush,
                ["MahApps.Brushes.Control.Foreground"] = textBrush,
                ["MahApps.Brushes.IdealForeground"] = textBrush,
                ["MahApps.Brushes.SystemControlForeground"] = textBrush,
                ["MahApps.Brushes.SystemControlForegroundBaseHigh"] = textBrush,
                ["MahApps.Brushes.AccentBase"] = accentBrush,
                ["MahApps.Brushes.Accent"] = accentBrush,
                [SystemColors.ControlTextBrushKey] = textBrush,
                [SystemColors.WindowTextBrushKey] = textBrush,
                [SystemColors.InfoTextBrushKey] = textBrush
            };
        }

        /// <summary>
        /// A SolidColorBrush resource is cloned and frozen directly. A resource of any other Brush
        /// type also goes to CloneFrozen, which replaces it with its own light fallback instead of
        /// this method's fallback. A missing key yields the fallback colour.
        /// </summary>
        private static SolidColorBrush ResolveBrush(string resourceKey, Color fallback)
        {
            if (System.Windows.Application.Current?.TryFindResource(resourceKey) is SolidColorBrush solid)
            {
                return CloneFrozen(solid);
            }

            if (System.Windows.Application.Current?.TryFindResource(resourceKey) is Brush brush)
            {
                return CloneFrozen(brush);
            }

            return FrozenBrush(fallback);
        }

        /// <summary>
        /// Computes relative luminance from 0–255 channels with Rec. 709 weights, scaled to 0–1. A
        /// default black background gives 0.0 and light text; 0x80 grey gives about 0.502 and dark
        /// text; white gives 1.0 and dark text.
        /// </summary>
        private static SolidColorBrush ResolveReadableTextBrush(SolidColorBrush backgroundBrush)
        {
            var background = backgroundBrush.Color;
            var luminance = ((0.2126 * background.R) + (0.7152 * background.G) + (0.0722 * background.B)) / 255.0;

            return luminance < 0.45
                ? FrozenBrush(Color.FromRgb(0xF5, 0xF7, 0xFA))
                : FrozenBrush(Color.FromRgb(0x10, 0x17, 0x20));
        }

        private static SolidColorBrush CloneFrozen(Brush brush)
        {
            // CloneCurrentValue yields a modifiable copy even when the resource is frozen, so
            // forcing Opacity to 1 and freezing never touch the shared application resource.
            var clone = brush.CloneCurrentValue();
            // Forcing full opacity keeps a translucent theme brush from letting the window behind
            // show through the dialog's background or text.
            clone.Opacity = 1.0;

            if (clone is SolidColorBrush solid)
            {
                // Frozen brushes can be read from any thread and need no change tracking.
                solid.Freeze();
                return solid;
            }

            return FrozenBrush(Color.FromRgb(0xF5, 0xF7, 0xFA));
        }

        private static SolidColorBrush FrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Every dialog button is 82 units wide and 32 high, so longer captions would be clipped
        /// rather than widen the button.
        /// </summary>
        private static System.Windows.Controls.Button CreateThemedButton(string content, double width, DialogButtonRole role)
        {
            return new System.Windows.Controls.Button
            {
                Content = content,
                Width = width,
                MinHeight = 32,
                Height = 32,
                FontWeight = FontWeights.SemiBold,
                FocusVisualStyle = null,
                BorderThickness = new Thickness(1),
                Style = CreateThemedButtonStyle(role)
            };
        }

        /// <summary>
        /// Button colours are fixed here and do not follow the resolved theme brushes. The Cancel
        /// role gets the darker set; everything else gets the primary set.
        /// </summary>
        private static Style CreateThemedButtonStyle(DialogButtonRole role)
        {
            var isPrimary = role == DialogButtonRole.Primary;
            var normalBackground = role == DialogButtonRole.Primary
                ? Color.FromRgb(0x00, 0xA3, 0xFF)
                : Color.FromRgb(0x0E, 0x13, 0x1A);
            var normalBorder = isPrimary
                ? Color.FromRgb(0x00, 0xA3, 0xFF)
                : Color.FromRgb(0x26, 0x38, 0x4C);
            var normalText = isPrimary
                ? Color.FromRgb(0xFF, 0xFF, 0xFF)
                : Color.FromRgb(0xEE, 0xF4, 0xFB);
            var hoverBackground = isPrimary
                ? Color.FromRgb(0x26, 0xB5, 0xFF)
                : Color.FromRgb(0x16, 0x20, 0x2A);
            var hoverBorder = isPrimary
                ? Color.FromRgb(0x58, 0xC7, 0xFF)
                : Color.FromRgb(0x3A, 0x45, 0x53);
            var pressedBackground = isPrimary
                ? Color.FromRgb(0x00, 0x7D, 0xCC)
                : Color.FromRgb(0x09, 0x0E, 0x14);

            var style = new Style(typeof(System.Windows.Controls.Button));
            // Setting FocusVisualStyle to null removes the dashed keyboard-focus rectangle.
            style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
            style.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(12, 4, 12, 4)));
            style.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, new SolidColorBrush(normalBackground)));
            style.Setters.Add(new Setter(System.Windows.Controls.Control.BorderBrushProperty, new SolidColorBrush(normalBorder)));
            style.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, new SolidColorBrush(normalText)));

            // The template replaces the default button chrome. TemplateBinding forwards the
            // button's Background, BorderBrush, BorderThickness and Foreground to the Border and
            // ContentPresenter, so style setters and trigger setters show on screen.
            var template = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
            var chrome = new FrameworkElementFactory(typeof(System.Windows.Controls.Border), "Chrome");
            chrome.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(3));
            chrome.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new TemplateBindingExtension(System.Windows.Controls.Control.BorderThicknessProperty));
            chrome.SetValue(System.Windows.Controls.Border.BackgroundProperty, new TemplateBindingExtension(System.Windows.Controls.Control.BackgroundProperty));
            chrome.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new TemplateBindingExtension(System.Windows.Controls.Control.BorderBrushProperty));
            chrome.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

            var content = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(System.Windows.Controls.ContentPresenter.RecognizesAccessKeyProperty, true);
            content.SetValue(System.Windows.Documents.TextElement.ForegroundProperty, new TemplateBindingExtension(System.Windows.Controls.Control.ForegroundProperty));
            chrome.AppendChild(content);
            template.VisualTree = chrome;

            // Template triggers outrank style setters, so the hover colours replace the normal
            // ones while the mouse is over the button.
            var hoverTrigger = new Trigger
            {
                Property = UIElement.IsMouseOverProperty,
                Value = true
            };
            hoverTrigger.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, new SolidColorBrush(hoverBackground)));
            hoverTrigger.Setters.Add(new Setter(System.Windows.Controls.Control.BorderBrushProperty, new SolidColorBrush(hoverBorder)));
            template.Triggers.Add(hoverTrigger);

            // Added after the hover trigger; when both hold, the later trigger's Background wins,
            // so a pressed button shows the pressed colour.
            var pressedTrigger = new Trigger
            {
                Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty,
                Value = true
            };
            pressedTrigger.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, new SolidColorBrush(pressedBackground)));
            template.Triggers.Add(pressedTrigger);

            var disabledTrigger = new Trigger
            {
                Property = UIElement.IsEnabledProperty,
                Value = false
            };
            // A disabled button is only dimmed; its colours stay as set.
            disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            template.Triggers.Add(disabledTrigger);

            style.Setters.Add(new Setter(System.Windows.Controls.Control.TemplateProperty, template));
            return style;
        }

        private enum DialogButtonRole
        {
            Primary,
            Cancel
        }

        // Sync helpers (non-awaited)

        public static void ShowMessageSync(string message, string title = "Information")
        {
            // The Sync variants block the caller until the dialog closes. Off the UI thread they
            // block that thread through Dispatcher.Invoke.
            InvokeOnDispatcher(() => ShowThemedDialog(message, title, MessageBoxButton.OK, MessageBoxImage.Information));
        }

        public static void ShowErrorSync(string message, string title = "Error")
        {
            InvokeOnDispatcher(() => ShowThemedDialog(message, title, MessageBoxButton.OK, MessageBoxImage.Error));
        }

        public static void ShowWarningSync(string message, string title = "Warning")
        {
            InvokeOnDispatcher(() => ShowThemedDialog(message, title, MessageBoxButton.OK, MessageBoxImage.Warning));
        }

        public static bool ShowConfirmationSync(string message, string title = "Confirm")
        {
            return InvokeOnDispatcher(() => ShowThemedDialog(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
        }

        // ---------- Helpers ----------

        private static void InvokeOnDispatcher(System.Action action)
        {
            // Same thread test as ShowThemedDialogAsync, but synchronous. Calling this from a
            // background thread while the UI thread waits on that thread would block both.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// The value overload returns whatever the delegate returns, such as the Yes test in
        /// ShowConfirmationSync, from whichever thread ran it.
        /// </summary>
        private static T InvokeOnDispatcher<T>(System.Func<T> action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            return dispatcher != null && !dispatcher.CheckAccess() ? dispatcher.Invoke(action) : action();
        }
    }
}
