/*
 * Adds data provider row 9 with a raw insert whose OR IGNORE clause leaves the table unchanged
 * when key 9 already exists, so running Up a second time does not fail. Down removes the row with
 * key 9 by its primary key.
 */
using GalteVan.DB.DAL;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GalteVan.DB.Migrations
{
    [DbContext(typeof(GalteVanContext))]
    [Migration("20260510000000_AddHyperliquidDataProvider")]
    public class AddHyperliquidDataProvider : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql("INSERT OR IGNORE INTO DataProviders (Id, Code, Name) VALUES (9, 'Hyperliquid', 'Hyperliquid')");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DeleteData(
                schema: "public",
                table: "DataProviders",
                keyColumn: "Id",
                keyValue: 9);
        }
    }
}
