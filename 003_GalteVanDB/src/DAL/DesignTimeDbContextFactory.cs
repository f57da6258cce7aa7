/*
 * Lets EF Core design-time tools build a GalteVanContext against a fixed database file, ignoring
 * args.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Design;
using System;
using System.IO;

namespace GalteVan.DB.DAL;
public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<GalteVanContext>
{
    public GalteVanContext CreateDbContext(string[] args)
    {
        // Unlike the runtime factory, this uses a Data subfolder of the shared application-data
        // folder, so the tooling targets its own file.
        string dbfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalteVan", "Data", "GalteVan.db3");

        string dbConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbfile,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString();

        return new GalteVanContext(dbConnectionString);
    }
}
