/*
 * Creates the PerformanceResults table in the public schema on Up, then adds two non-unique lookup
 * indexes; Down reverses this by dropping the table. The two attributes tie the migration to
 * GalteVanContext and give it the identifier by which migrations are ordered. The indexes must be
 * created after CreateTable, since each refers to the table and its columns.
 */
using System;
using GalteVan.DB.DAL;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace GalteVan.DB.Migrations;

/// <inheritdoc />
[DbContext(typeof(GalteVanContext))]
[Migration("20260512000000_AddPerformanceResults")]
public class AddPerformanceResults : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every column except Id and DateCreated is nullable, so a row can be inserted with only
        // its creation time set.
        migrationBuilder.CreateTable(
            name: "PerformanceResults",
            schema: "public",
            columns: table => new
            {
                Id = table.Column<int>(nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                Guid = table.Column<string>(nullable: true),
                Name = table.Column<string>(nullable: true),
                ResultType = table.Column<string>(nullable: true),
                Status = table.Column<string>(nullable: true),
                StrategyGuid = table.Column<string>(nullable: true),
                StrategyName = table.Column<string>(nullable: true),
                StrategyVersion = table.Column<string>(nullable: true),
                Symbol = table.Column<string>(nullable: true),
                AccountName = table.Column<string>(nullable: true),
                ConnectionName = table.Column<string>(nullable: true),
                DataSeriesType = table.Column<string>(nullable: true),
                BarType = table.Column<string>(nullable: true),
                StoragePath = table.Column<string>(nullable: true),
                LegacyOptimizerResultGuid = table.Column<string>(nullable: true),
                DateCreated = table.Column<DateTime>(nullable: false)
            },
            constraints: table =>
            {
                // Id is the only key; Guid, StrategyGuid and LegacyOptimizerResultGuid carry no key
                // or foreign-key constraint, so rows referencing absent strategies or optimizer
                // results are accepted.
                table.PrimaryKey("PK_PerformanceResults", x => x.Id);
            });

        // Non-unique, so several rows may share one Guid value, or hold null, without the insert
        // failing; the index only speeds lookups that filter by Guid.
        migrationBuilder.CreateIndex(
            name: "IX_PerformanceResults_Guid",
            schema: "public",
            table: "PerformanceResults",
            column: "Guid",
            unique: false);

        // Also non-unique, so many results may point to the same legacy optimizer result. With no
        // foreign key, this index is the only structure supporting queries by that value.
        migrationBuilder.CreateIndex(
            name: "IX_PerformanceResults_LegacyOptimizerResultGuid",
            schema: "public",
            table: "PerformanceResults",
            column: "LegacyOptimizerResultGuid",
            unique: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes both indexes and every stored row, so no DropIndex calls
        // are needed, and rolling back discards all saved results.
        migrationBuilder.DropTable(
            name: "PerformanceResults",
            schema: "public");
    }
}
