using System.Windows;
using GalteVan.DB.DAL;

namespace GalteVan
{
    /// <summary>
    /// The program's start: opens the database, then the main window.
    /// </summary>
    public partial class App : Application
    {
        public DbContextFactory DbContextFactory { get; } = new DbContextFactory();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            DbContextFactory.Init();
            using (var context = DbContextFactory.GetContext())
            {
                context.Migrate();
            }

            MainWindow = new MainWindow();
            MainWindow.Show();
        }
    }
}
