using System;
using System.Windows;
using GalteVan.Core.Classes;

namespace GalteVan
{
    /// <summary>
    /// The program's start: brings up the core (database, options, log, custom scripts,
    /// connections), then the main window. On exit it waits for strategy work to end.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            Session.Instance.Start();

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Bounded so a run that never completes cannot keep the process alive.
            Session.Instance.ShutdownAsync().Wait(TimeSpan.FromSeconds(30));
            base.OnExit(e);
        }
    }
}
