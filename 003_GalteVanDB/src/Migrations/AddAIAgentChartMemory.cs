/*
 * Creates the AIAgentChartMemories table, which holds text snapshots of a chart: symbol, time
 * frame, last bar time, candle CSV, and indicator, strategy and chart trader summaries, under an
 * optional snapshot key. Up builds the table with an auto-incrementing integer key, then adds two
 * non-unique indexes. Down drops the table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using GalteVan.DB.DAL;

#nullable disable

namespace GalteVan.DB.Migrations
{
    [DbContext(typeof(GalteVanContext))]
    [Migration("20260520000000_AddAIAgentChartMemory")]
    public class AddAIAgentChartMemory : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column except Id is nullable, so a row can be written even when the key,
            // symbol, bar time or summary parts are absent.
            migrationBuilder.CreateTable(
                name: "AIAgentChartMemories",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Symbol = table.Column<string>(nullable: true),
                    TimeFrame = table.Column<string>(nullable: true),
                    LastBarTime = table.Column<DateTime>(nullable: true),
                    Summary = table.Column<string>(nullable: true),
                    CandleCsv = table.Column<string>(nullable: true),
                    IndicatorSummary = table.Column<string>(nullable: true),
                    StrategySummary = table.Column<string>(nullable: true),
                    ChartTraderSummary = table.Column<string>(nullable: true),
                    SnapshotKey = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // Id is the only key, and neither index is unique, so duplicate snapshots for
                    // the same key or chart are allowed.
                    table.PrimaryKey("PK_AIAgentChartMemories", x => x.Id);
                });

            // Speeds lookups of a snapshot by its key.
            migrationBuilder.CreateIndex(
                name: "IX_AIAgentChartMemories_SnapshotKey",
                table: "AIAgentChartMemories",
                column: "SnapshotKey",
                schema: "public");

            // Because of the column order, this index helps filters on Symbol, Symbol plus
            // TimeFrame, or all three, but not filters on LastBarTime alone.
            migrationBuilder.CreateIndex(
                name: "IX_AIAgentChartMemories_Symbol_TimeFrame_LastBarTime",
                table: "AIAgentChartMemories",
                columns: new[] { "Symbol", "TimeFrame", "LastBarTime" },
                schema: "public");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops all stored snapshots along with both indexes.
            migrationBuilder.DropTable(name: "AIAgentChartMemories", schema: "public");
        }
    }
}
