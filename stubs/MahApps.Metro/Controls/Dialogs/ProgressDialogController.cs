// Stand-in for MahApps.Metro's ProgressDialogController (the MahApps.Metro package is not served
// here). Drives the dialog that DialogManager.ShowProgressAsync opened; callable from any thread,
// the changes are queued to the dialog's dispatcher in call order.
using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public class ProgressDialogController
    {
        private readonly MetroDialogWindow _dialog;
        private readonly ProgressBar _progressBar;

        internal ProgressDialogController(MetroDialogWindow dialog, ProgressBar progressBar)
        {
            _dialog = dialog;
            _progressBar = progressBar;
        }

        /// <summary>
        /// Shows a fraction done, from 0 to 1, and ends the indeterminate state.
        /// </summary>
        public void SetProgress(double value)
        {
            Post(() =>
            {
                _progressBar.IsIndeterminate = false;
                _progressBar.Value = Math.Clamp(value, _progressBar.Minimum, _progressBar.Maximum);
            });
        }

        public void SetIndeterminate()
        {
            Post(() => _progressBar.IsIndeterminate = true);
        }

        public void SetMessage(string message)
        {
            Post(() => _dialog.MessageText.Text = message ?? string.Empty);
        }

        /// <summary>
        /// Completes when the dialog has closed.
        /// </summary>
        public Task CloseAsync()
        {
            Post(_dialog.CloseFromCode);
            return _dialog.ClosedTask;
        }

        private void Post(Action action)
        {
            if (_dialog.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                _dialog.Dispatcher.BeginInvoke(action);
            }
        }
    }
}
