/*
 * Fills the Trade copier menu with a controls submenu for each stored configuration whose copier
 * is currently running, followed by import and export items. Every item goes through one
 * AddTradeCopierItem overload that awaits the action and logs any failure, so a failing command
 * never escapes its click handler.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using GalteVan.Core.Controllers;
using GalteVan.Core.TradeCopier;

namespace GalteVan
{
    /// <summary>
    /// The Trade copier menu's controls: under each running copier its follower status in the log,
    /// sync now, flatten its followers and pause / resume each follower; then import of a
    /// configuration file and export of a stored configuration to a file.
    /// </summary>
    public partial class MainWindow
    {
        private void AddTradeCopierControls()
        {
            var configurations = TradeCopierConfigurationManager.Instance.GetAllConfigurations();
            foreach (var config in configurations)
            {
                // Configurations without a running engine get no controls submenu, though they
                // still appear under export.
                var engine = _tradeCopiers.GetRunning(config.Id);
                if (engine == null)
                    continue;

                var controls = new MenuItem { Header = config.Name + ": controls" };
                AddTradeCopierItem(controls, "Follower _status to log", () => TradeCopierRunner.LogFollowerStatus(config, engine));
                AddTradeCopierItem(controls, "S_ync now", engine.SyncAllPositionsAsync);
                AddTradeCopierItem(controls, "_Flatten followers", () => TradeCopierRunner.FlattenFollowersAsync(engine));
                foreach (var follower in engine.GetFollowerStates())
                {
                    // The header shows IsPaused as it was when the menu was built, while the click
                    // reads IsPaused again at that moment and sends its opposite.
                    AddTradeCopierItem(controls, (follower.IsPaused ? "Resume " : "Pause ") + follower.AccountName,
                        () => engine.SetFollowerPaused(follower.AccountName, !follower.IsPaused));
                }

                TradeCopierMenu.Items.Add(controls);
            }

            TradeCopierMenu.Items.Add(new Separator());
            AddTradeCopierItem(TradeCopierMenu, "_Import configuration...", ImportTradeCopierConfiguration);
            // With no stored configurations the export submenu is present but disabled.
            var export = new MenuItem { Header = "_Export configuration", IsEnabled = configurations.Count > 0 };
            foreach (var config in configurations)
                AddTradeCopierItem(export, config.Name, () => ExportTradeCopierConfiguration(config));
            TradeCopierMenu.Items.Add(export);
        }

        private static void AddTradeCopierItem(ItemsControl parent, string header, Action action)
        {
            // Wraps a synchronous action as an already completed task; because the action runs
            // inside the awaited delegate, its exceptions still reach the catch in the other
            // overload.
            AddTradeCopierItem(parent, header, () =>
            {
                action();
                return Task.CompletedTask;
            });
        }

        private static void AddTradeCopierItem(ItemsControl parent, string header, Func<Task> action)
        {
            var item = new MenuItem { Header = header };
            // The handler is async void, so catching here keeps an exception from being rethrown
            // on the dispatcher.
            item.Click += async (_, _) =>
            {
                try
                {
                    await action();
                }
                catch (Exception exc)
                {
                    // Underscores mark access keys in headers, so S_ync now is logged as Sync now.
                    LogController.Print($"Trade copier: {header.Replace("_", string.Empty)} failed: {exc.Message}");
                }
            };
            parent.Items.Add(item);
        }

        private void ImportTradeCopierConfiguration()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Copier configurations (*.json)|*.json|All files (*.*)|*.*" };
            // Cancelling the dialog imports nothing.
            if (dialog.ShowDialog(this) == true)
                TradeCopierConfigurationManager.Instance.ImportConfiguration(dialog.FileName);
        }

        private void ExportTradeCopierConfiguration(TradeCopierConfiguration config)
        {
            // The suggested file name is the configuration's name with a .json extension.
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Copier configurations (*.json)|*.json", FileName = config.Name + ".json" };
            if (dialog.ShowDialog(this) == true)
                TradeCopierConfigurationManager.Instance.ExportConfiguration(config, dialog.FileName);
        }
    }
}
