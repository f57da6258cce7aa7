/*
 * Schema migration that adds two standalone tables to the public schema: AIAgentFeedbackMemories
 * and AIAgentPredictionJournals. Each table is keyed by an auto-incrementing integer Id, and
 * neither has a foreign key to any other table. Up creates both tables first and then their four
 * non-unique indexes, because an index can only be built on a table that already exists. Down
 * drops the two tables, which also removes their indexes. Every column except Id and a memory's
 * CreatedAtUtc accepts null.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using GalteVan.DB.DAL;

#nullable disable

namespace GalteVan.DB.Migrations
{
    /// <summary>
    /// Creates the AI agent feedback memory and prediction journal tables that the context maps.
    /// </summary>
    [DbContext(typeof(GalteVanContext))]
    [Migration("20260729000000_AddAIAgentLearning")]
    public class AddAIAgentLearning : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Id and CreatedAtUtc are required, so a memory row can exist with every text
            // column null, and code reading it must allow for that.
            migrationBuilder.CreateTable(
                name: "AIAgentFeedbackMemories",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Kind = table.Column<string>(nullable: true),
                    Symbol = table.Column<string>(nullable: true),
                    TimeFrame = table.Column<string>(nullable: true),
                    Intent = table.Column<string>(nullable: true),
                    UserText = table.Column<string>(nullable: true),
                    AssistantText = table.Column<string>(nullable: true),
                    Note = table.Column<string>(nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AIAgentFeedbackMemories", x => x.Id);
                });

            // No column here is required apart from Id, so both LastBarTime and ResolvedAtUtc may
            // be null on any row.
            migrationBuilder.CreateTable(
                name: "AIAgentPredictionJournals",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Symbol = table.Column<string>(nullable: true),
                    TimeFrame = table.Column<string>(nullable: true),
                    LastBarTime = table.Column<DateTime>(nullable: true),
                    Intent = table.Column<string>(nullable: true),
                    Bias = table.Column<string>(nullable: true),
                    UserText = table.Column<string>(nullable: true),
                    AssistantText = table.Column<string>(nullable: true),
                    SnapshotKey = table.Column<string>(nullable: true),
                    ResolvedAtUtc = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AIAgentPredictionJournals", x => x.Id);
                });

            // Single-column index for queries that filter memories by Kind alone.
            migrationBuilder.CreateIndex(
                name: "IX_AIAgentFeedbackMemories_Kind",
                table: "AIAgentFeedbackMemories",
                column: "Kind",
                schema: "public");

            // Column order matters: this index serves filters on Symbol, or on Symbol with
            // TimeFrame, optionally narrowed or sorted by CreatedAtUtc. It does not serve a filter
            // on TimeFrame alone.
            migrationBuilder.CreateIndex(
                name: "IX_AIAgentFeedbackMemories_Symbol_TimeFrame_CreatedAtUtc",
                table: "AIAgentFeedbackMemories",
                columns: new[] { "Symbol", "TimeFrame", "CreatedAtUtc" },
                schema: "public");

            // Indexes the nullable ResolvedAtUtc column so journal rows can be selected by that
            // column without a full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_AIAgentPredictionJournals_ResolvedAtUtc",
                table: "AIAgentPredictionJournals",
                column: "ResolvedAtUtc",
                schema: "public");

            // Same leading-column rule as the memory index: queries should start from Symbol, then
            // TimeFrame, then LastBarTime.
            migrationBuilder.CreateIndex(
                name: "IX_AIAgentPredictionJournals_Symbol_TimeFrame_LastBarTime",
                table: "AIAgentPredictionJournals",
                columns: new[] { "Symbol", "TimeFrame", "LastBarTime" },
                schema: "public");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No foreign key links the two tables, so either drop order works; dropping a table
            // also drops its indexes.
            migrationBuilder.DropTable(name: "AIAgentPredictionJournals", schema: "public");
            migrationBuilder.DropTable(name: "AIAgentFeedbackMemories", schema: "public");
        }
    }
}
