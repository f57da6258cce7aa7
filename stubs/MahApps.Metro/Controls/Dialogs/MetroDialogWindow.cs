// Stand-in for the MahApps.Metro dialog host (the MahApps.Metro package is not served here).
// MahApps draws its dialogs inside the MetroWindow; this stand-in uses a small modal WPF window
// owned by it instead: title, message, an optional part (text box, progress bar) and buttons.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace MahApps.Metro.Controls.Dialogs
{
    internal sealed class MetroDialogWindow : Window
    {
        private static readonly Duration ShowDuration = new Duration(TimeSpan.FromMilliseconds(200));
        private static readonly Duration HideDuration = new Duration(TimeSpan.FromMilliseconds(150));

        private readonly MetroDialogSettings _settings;
        private readonly StackPanel _root;
        private readonly StackPanel _buttons;
        private readonly TaskCompletionSource<bool> _shown = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<bool> _closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private bool _closeRequested;
        private bool _isClosed;

        public MetroDialogWindow(MetroWindow owner, string title, string message, MetroDialogSettings settings)
        {
            _settings = settings ?? new MetroDialogSettings();

            Title = title ?? string.Empty;
            Width = 480;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            // WPF throws when a window is owned by one that has never been shown.
            if (owner != null && owner.IsVisible)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            if (_settings.CustomResourceDictionary != null)
            {
                Resources.MergedDictionaries.Add(_settings.CustomResourceDictionary);
            }

            // Theme scheme: colors come from the MahApps brush keys, from the custom dictionary
            // first, then the application's resources; a missing key keeps the window default.
            SetResourceReference(BackgroundProperty, "MahApps.Brushes.Dialog.Background");
            SetResourceReference(ForegroundProperty, "MahApps.Brushes.Text");

            _root = new StackPanel { Margin = new Thickness(20) };

            TitleText = new TextBlock
            {
                Text = Title,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10)
            };
            if (!double.IsNaN(_settings.DialogTitleFontSize))
            {
                TitleText.FontSize = _settings.DialogTitleFontSize;
            }

            MessageText = new TextBlock
            {
                Text = message ?? string.Empty,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            if (!double.IsNaN(_settings.DialogMessageFontSize))
            {
                MessageText.FontSize = _settings.DialogMessageFontSize;
            }

            PartHost = new ContentControl { Focusable = false };

            _buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };

            _root.Children.Add(TitleText);
            _root.Children.Add(MessageText);
            _root.Children.Add(PartHost);
            _root.Children.Add(_buttons);
            Content = _root;

            if (_settings.AnimateShow)
            {
                _root.Opacity = 0;
            }

            Loaded += OnLoaded;
            ContentRendered += (_, _) => _shown.TrySetResult(true);
            Closing += OnClosing;
            Closed += OnClosed;
        }

        public TextBlock TitleText { get; }

        public TextBlock MessageText { get; }

        /// <summary>
        /// Holds the dialog's own part between the message and the buttons.
        /// </summary>
        public ContentControl PartHost { get; }

        /// <summary>
        /// False keeps the title bar and Alt+F4 from closing the dialog; only CloseFromCode does.
        /// </summary>
        public bool CanUserClose { get; set; } = true;

        /// <summary>
        /// Gets keyboard focus when the dialog opens, instead of the DefaultButtonFocus button.
        /// </summary>
        public IInputElement InitialFocus { get; set; }

        /// <summary>
        /// Completes once the dialog has drawn its content for the first time.
        /// </summary>
        public Task Shown => _shown.Task;

        public Task ClosedTask => _closed.Task;

        public Button AddButton(string text, MessageDialogResult role, Action onClick)
        {
            var button = new Button
            {
                Content = text,
                MinWidth = 80,
                Padding = new Thickness(12, 4, 12, 4),
                IsDefault = role == MessageDialogResult.Affirmative,
                IsCancel = role == MessageDialogResult.Negative,
                Tag = role
            };
            if (_buttons.Children.Count > 0)
            {
                button.Margin = new Thickness(10, 0, 0, 0);
            }

            button.Click += (_, _) => onClick();
            _buttons.Children.Add(button);
            return button;
        }

        /// <summary>
        /// Opens the dialog modally from the dispatcher queue, so the caller gets a task back at
        /// once and the dialog's nested message loop keeps the rest of the window blocked.
        /// </summary>
        public void ShowModal()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    ShowDialog();
                }
                catch (Exception ex)
                {
                    _shown.TrySetException(ex);
                    _closed.TrySetException(ex);
                }
            }));
        }

        /// <summary>
        /// Closes the dialog, after fading it out when AnimateHide is set. Repeated calls do
        /// nothing more.
        /// </summary>
        public void CloseFromCode()
        {
            if (_isClosed || _closeRequested)
            {
                return;
            }

            _closeRequested = true;
            if (!_settings.AnimateHide || !IsLoaded)
            {
                Close();
                return;
            }

            var fade = new DoubleAnimation(0, HideDuration);
            fade.Completed += (_, _) =>
            {
                if (!_isClosed)
                {
                    Close();
                }
            };
            _root.BeginAnimation(OpacityProperty, fade);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_settings.AnimateShow)
            {
                _root.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, ShowDuration));
            }

            var focus = InitialFocus;
            if (focus == null)
            {
                foreach (var child in _buttons.Children)
                {
                    if (child is Button button && button.Tag is MessageDialogResult role && role == _settings.DefaultButtonFocus)
                    {
                        focus = button;
                        break;
                    }
                }
            }

            focus?.Focus();
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!CanUserClose && !_closeRequested)
            {
                e.Cancel = true;
            }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            _isClosed = true;
            _shown.TrySetResult(true);
            _closed.TrySetResult(true);
        }
    }
}
