using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GalteVan.DB.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GalteVan.DB.DAL.GalteVanContext))]
    [Migration("20260724090000_AddContinuousFuturesRollMetadata")]
    public class AddContinuousFuturesRollMetadata : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creates the per-series roll log; every column is required, so inserts must supply
            // each value, including both contracts and RollTimeUtc, which get no default here.
            migrationBuilder.CreateTable(
                name: "ContinuousFuturesRollMetaDatas",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DataProviderId = table.Column<int>(nullable: false),
                    IsTest = table.Column<bool>(nullable: false),
                    RootSymbol = table.Column<string>(nullable: false),
                    FromContract = table.Column<string>(nullable: false),
                    ToContract = table.Column<string>(nullable: false),
                    DataSeriesType = table.Column<string>(nullable: false),
                    DataSeriesValue = table.Column<string>(nullable: false),
                    MergeMode = table.Column<string>(nullable: false),
                    PolicyVersion = table.Column<int>(nullable: false),
                    RollTimeUtc = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContinuousFuturesRollMetaDatas", x => x.Id);
                    // Deleting a data provider cascades to its roll records, so they never outlive
                    // the provider they were recorded against.
                    table.ForeignKey(
                        name: "FK_ContinuousFuturesRollMetaDatas_DataProviders_DataProviderId",
                        column: x => x.DataProviderId,
                        principalSchema: "public",
                        principalTable: "DataProviders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique over the full series identity plus PolicyVersion and RollTimeUtc: a second
            // roll at the same instant for the same series and policy fails, while a new
            // PolicyVersion can record its own rolls alongside the old ones. FromContract and
            // ToContract are not part of it, so duplicates there are not rejected.
            migrationBuilder.CreateIndex(
                name: "IX_ContinuousFuturesRollMetaDatas_DataProviderId_IsTest_RootSymbol_DataSeriesType_DataSeriesValue_MergeMode_PolicyVersion_RollTimeUtc",
                schema: "public",
                table: "ContinuousFuturesRollMetaDatas",
                columns: new[] { "DataProviderId", "IsTest", "RootSymbol", "DataSeriesType", "DataSeriesValue", "MergeMode", "PolicyVersion", "RollTimeUtc" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards all stored roll records; the index and foreign key go
            // with it.
            migrationBuilder.DropTable(
                name: "ContinuousFuturesRollMetaDatas",
                schema: "public");
        }
    }
}
