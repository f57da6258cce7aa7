using GalteVan.DB.DAL;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace GalteVan.DB.Migrations;

/// <summary>
/// Rename the imported historical data provider from NinjaTrader to a neutral name.
/// NinjaTrader CSV export is only one compatible source format.
/// </summary>
[DbContext(typeof(GalteVanContext))]
[Migration("20260511000000_RenameImportedHistoricalDataProvider")]
public class RenameImportedHistoricalDataProvider : Migration
{
    /// <summary>
    /// Matching by Id 5 or by old Code catches the row whether the seed kept its Id or its Code.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(
            @"UPDATE DataProviders SET Code = 'Historical Data', Name = 'Historical Data' WHERE Id = 5 OR Code = 'NinjaTrader';");
    }

    /// <summary>
    /// Down renames every row with Code 'Historical Data', including any created after Up, and also
    /// row Id 5 whatever it holds.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(
            @"UPDATE DataProviders SET Code = 'NinjaTrader', Name = 'NinjaTrader' WHERE Id = 5 OR Code = 'Historical Data';");
    }
}
