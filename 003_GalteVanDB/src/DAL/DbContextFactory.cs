/*
 * Builds a SQLite connection string for a GalteVan.db3 file in a DB subfolder and hands out new
 * GalteVanContext instances that use it. Init must run before GetContext.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.IO;

namespace GalteVan.DB.DAL
{
    public class DbContextFactory
    {
        private GalteVanContext DataContext
        {
            get; set;
        }

        private string ConnectionStringToDb
        {
            get; set;
        }

        public void Init(string appDataPath = "")
        {
            // A null or empty argument falls back to the Documents folder plus "\GalteVan", joined
            // with a literal backslash instead of Path.Combine.
            appDataPath = !string.IsNullOrEmpty(appDataPath) ? appDataPath : System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments) + @"\GalteVan";
            var appDataPathDb = Path.Combine(appDataPath, "DB");
            var dbfile = Path.Combine(appDataPathDb, "GalteVan.db3");

            // ReadWriteCreate creates the database file but not its folders, so the DB folder is
            // made first. The call does nothing if the folder already exists.
            Directory.CreateDirectory(appDataPathDb);

            this.ConnectionStringToDb = new SqliteConnectionStringBuilder
            {
                DataSource = dbfile,
                Mode = SqliteOpenMode.ReadWriteCreate,
                ["Default Timeout"] = 10,
                ["Pooling"] = false
            }.ToString();
        }


        public GalteVanContext GetContext()
        {
            // Each call builds a fresh context and overwrites the stored one. Before Init runs,
            // the connection string is still null.
            DataContext = new GalteVanContext(this.ConnectionStringToDb);

            return DataContext;
        }
    }
}
