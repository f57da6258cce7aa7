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
        // Every column except Id, CreatedUtc and UpdatedUtc is nullable, so a row can be inserted
        // with only its two timestamps set.
        migrationBuilder.CreateTable(
            name: "PerformanceResults",
            schema: "public",
            columns: table => new
            {
                Id = table.Column<int>(nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                Guid = table.Column<string>(nullable: true),
                ApplicationGuid = table.Column<string>(nullable: true),
                ArticleGuid = table.Column<string>(nullable: true),
                ApplicationCondition = table.Column<string>(nullable: true),
                ServiceCondition = table.Column<string>(nullable: true),
                OperatingPoint = table.Column<string>(nullable: true),
                Source = table.Column<string>(nullable: true),
                ResultJson = table.Column<string>(nullable: true),
                MetricsJson = table.Column<string>(nullable: true),
                SourceReference = table.Column<string>(nullable: true),
                Notes = table.Column<string>(nullable: true),
                SourceYear = table.Column<int>(nullable: true),
                LegacyOptimizerResultGuid = table.Column<string>(nullable: true),
                MeasurementStartedUtc = table.Column<DateTime>(nullable: true),
                MeasurementEndedUtc = table.Column<DateTime>(nullable: true),
                TempInlet_C = table.Column<double>(nullable: true),
                TempOutlet_C = table.Column<double>(nullable: true),
                VibrationRms_mmps = table.Column<double>(nullable: true),
                StopCount = table.Column<int>(nullable: true),
                RuntimeHours = table.Column<double>(nullable: true),
                StopReason = table.Column<string>(nullable: true),
                CreatedBy = table.Column<string>(nullable: true),
                CreatedUtc = table.Column<DateTime>(nullable: false),
                UpdatedUtc = table.Column<DateTime>(nullable: false)
            },
            constraints: table =>
            {
                // Id is the only key; Guid, ApplicationGuid and ArticleGuid carry no key or
                // foreign-key constraint, so rows referencing absent applications or articles are
                // accepted.
                table.PrimaryKey("PK_PerformanceResults", x => x.Id);
            });

        // Plain lookup index, not unique: several rows may share a Guid value, and rows with a
        // null Guid are allowed because the column is nullable.
        migrationBuilder.CreateIndex(
            name: "IX_PerformanceResults_Guid",
            schema: "public",
            table: "PerformanceResults",
            column: "Guid",
            unique: false);

        // Non-unique index for lookups by LegacyOptimizerResultGuid; many results may point at the
        // same value, or at none when it is null.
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
        // Dropping the table removes both indexes with it and discards all stored results; Up must
        // have run first.
        migrationBuilder.DropTable(
            name: "PerformanceResults",
            schema: "public");
    }
}
