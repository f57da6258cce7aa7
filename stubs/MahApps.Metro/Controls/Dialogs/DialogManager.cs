// Stand-in for MahApps.Metro's DialogManager (the MahApps.Metro package is not served here).
// The input and progress dialogs, shown as small modal WPF windows owned by the MetroWindow.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public static class DialogManager
    {
        /// <summary>
        /// Shows a text box under the message. The task gives the text when the affirmative button
        /// (or Enter) is used, and null on the negative button, Escape or the title bar's close.
        /// </summary>
        public static Task<string> ShowInputAsync(this MetroWindow window, string title, string message, MetroDialogSettings settings = null)
        {
            if (window == null)
            {
                throw new ArgumentNullException(nameof(window));
            }

            if (!window.Dispatcher.CheckAccess())
            {
                return window.Dispatcher.InvokeAsync(() => ShowInputAsync(window, title, message, settings)).Task.Unwrap();
            }

            settings ??= new MetroDialogSettings();
            var dialog = new MetroDialogWindow(window, title, message, settings);
            var input = new TextBox
            {
                Text = settings.DefaultText ?? string.Empty,
                MinHeight = 26,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            if (!double.IsNaN(settings.DialogMessageFontSize))
            {
                input.FontSize = settings.DialogMessageFontSize;
            }

            input.Loaded += (_, _) => input.SelectAll();
            dialog.PartHost.Content = input;
            dialog.InitialFocus = input;

            string result = null;
            dialog.AddButton(settings.AffirmativeButtonText, MessageDialogResult.Affirmative, () =>
            {
                result = input.Text;
                dialog.CloseFromCode();
            });
            dialog.AddButton(settings.NegativeButtonText, MessageDialogResult.Negative, () =>
            {
                result = null;
                dialog.CloseFromCode();
            });

            var completion = new TaskCompletionSource<string>();
            dialog.ClosedTask.ContinueWith(
                closed =>
                {
                    if (closed.IsFaulted)
                    {
                        completion.TrySetException(closed.Exception!.InnerExceptions);
                    }
                    else
                    {
                        completion.TrySetResult(result);
                    }
                },
                TaskScheduler.Default);

            dialog.ShowModal();
            return completion.Task;
        }

        /// <summary>
        /// Shows the message over a progress bar, indeterminate until the controller sets a value.
        /// The task gives the controller once the dialog is on screen. Without isCancelable the
        /// dialog has no button and only the controller's CloseAsync closes it; with it, the
        /// negative button closes it.
        /// </summary>
        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message, bool isCancelable = false, MetroDialogSettings settings = null)
        {
            if (window == null)
            {
                throw new ArgumentNullException(nameof(window));
            }

            if (!window.Dispatcher.CheckAccess())
            {
                return window.Dispatcher.InvokeAsync(() => ShowProgressAsync(window, title, message, isCancelable, settings)).Task.Unwrap();
            }

            settings ??= new MetroDialogSettings();
            var dialog = new MetroDialogWindow(window, title, message, settings)
            {
                CanUserClose = isCancelable
            };
            var progressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Height = 6,
                IsIndeterminate = true
            };
            progressBar.SetResourceReference(Control.ForegroundProperty, "MahApps.Brushes.Accent");
            dialog.PartHost.Content = progressBar;

            if (isCancelable)
            {
                dialog.AddButton(settings.NegativeButtonText, MessageDialogResult.Negative, dialog.CloseFromCode);
            }

            var controller = new ProgressDialogController(dialog, progressBar);
            // A dialog that could not be shown passes its exception on to the caller.
            var shown = dialog.Shown.ContinueWith(
                opened =>
                {
                    opened.GetAwaiter().GetResult();
                    return controller;
                },
                TaskScheduler.Default);

            dialog.ShowModal();
            return shown;
        }
    }
}
