/*
 * Schema migration that builds the first set of tables in the public schema and indexes every
 * foreign key column. Up first creates the seven tables that reference nothing. It then creates
 * the tables that point at them, in dependency order: Connections and HistoricalMetaDatas on
 * DataProviders, ConnectionOptions and Instruments on Connections, and the
 * InstrumentInstrumentLists link on Instruments and InstrumentLists. Every table has an
 * auto-incrementing integer Id primary key, and every foreign key cascades on delete, so removing
 * one data provider removes its whole tree of dependent rows. Down removes everything Up created.
 */
using System;
using GalteVan.DB.DAL;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace GalteVan.DB.Migrations
{
    /// <summary>
    /// Creates the original tables as the earliest recorded target model (AddInstrumentFields) has
    /// them, without the columns that later migrations add. Default rows are not inserted here;
    /// GalteVanContext.Migrate adds them after the migrations.
    /// </summary>
    [DbContext(typeof(GalteVanContext))]
    [Migration("20220701000000_InitialCreate")]
    public class InitialCreate : Migration
    {
        /// <summary>
        /// Creation order is required: a foreign key can only name a principal table that already
        /// exists, so each referencing table is created after every table it points at.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DataProviders is the root of the foreign key tree; Connections and
            // HistoricalMetaDatas both reference its Id.
            migrationBuilder.CreateTable(
                name: "DataProviders",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(nullable: true),
                    Name = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataProviders", x => x.Id);
                });

            // InstrumentLists holds only a name. Instruments join lists through the
            // InstrumentInstrumentLists table, not through any column here.
            migrationBuilder.CreateTable(
                name: "InstrumentLists",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InstrumentLists", x => x.Id);
                });

            // OptimizerResults has no foreign keys, and Guid and StrategyGuid are plain nullable
            // text with no unique index. The database therefore accepts repeated or unmatched
            // values in them.
            migrationBuilder.CreateTable(
                name: "OptimizerResults",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DataSeriesType = table.Column<string>(nullable: true),
                    DataSeriesValue = table.Column<int>(nullable: false),
                    DateCreated = table.Column<DateTime>(nullable: false),
                    Guid = table.Column<string>(nullable: true),
                    Name = table.Column<string>(nullable: true),
                    StrategyGuid = table.Column<string>(nullable: true),
                    StrategyVersion = table.Column<string>(nullable: true),
                    Symbol = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OptimizerResults", x => x.Id);
                });

            // Type is a required integer, so every preset row must supply one; Data, Guid and Name
            // may be null.
            migrationBuilder.CreateTable(
                name: "Presets",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Data = table.Column<string>(nullable: true),
                    Guid = table.Column<string>(nullable: true),
                    Name = table.Column<string>(nullable: true),
                    Type = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Presets", x => x.Id);
                });

            // Settings has the same shape as ViewOptions: an Id plus nullable Code and Data. Code
            // has no unique index, so two rows may share a code.
            migrationBuilder.CreateTable(
                name: "Settings",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(nullable: true),
                    Data = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });

            // The four typed value columns (ValueBool, ValueDate, ValueDouble, ValueInt) are all
            // non-null, so every row must carry a value in each one, whatever ValueType holds.
            // Value and the descriptive text columns may be null.
            migrationBuilder.CreateTable(
                name: "SystemOptions",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Category = table.Column<string>(nullable: true),
                    Code = table.Column<string>(nullable: true),
                    Group = table.Column<string>(nullable: true),
                    Name = table.Column<string>(nullable: true),
                    Value = table.Column<string>(nullable: true),
                    ValueBool = table.Column<bool>(nullable: false),
                    ValueDate = table.Column<DateTime>(nullable: false),
                    ValueDouble = table.Column<double>(nullable: false),
                    ValueInt = table.Column<int>(nullable: false),
                    ValueType = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SystemOptions", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "ViewOptions",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(nullable: true),
                    Data = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ViewOptions", x => x.Id);
                });

            // Connections sits in the middle of the cascade chain: each row needs an existing
            // DataProviderId, and its own Id is referenced by ConnectionOptions and Instruments.
            migrationBuilder.CreateTable(
                name: "Connections",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DataProviderId = table.Column<int>(nullable: false),
                    Name = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Connections", x => x.Id);
                    // Cascade delete: removing a DataProviders row deletes its Connections.
                    // Through those connections it also deletes their ConnectionOptions, their
                    // Instruments and those instruments' list links.
                    table.ForeignKey(
                        name: "FK_Connections_DataProviders_DataProviderId",
                        column: x => x.DataProviderId,
                        principalSchema: "public",
                        principalTable: "DataProviders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PeriodStart and PeriodEnd are both required dates, and the schema sets no ordering
            // rule between them. Symbol is free text, not a key into Instruments.
            migrationBuilder.CreateTable(
                name: "HistoricalMetaDatas",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DataProviderId = table.Column<int>(nullable: false),
                    DataSeriesType = table.Column<string>(nullable: true),
                    DataSeriesValue = table.Column<int>(nullable: false),
                    DataType = table.Column<string>(nullable: true),
                    PeriodEnd = table.Column<DateTime>(nullable: false),
                    PeriodStart = table.Column<DateTime>(nullable: false),
                    Symbol = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HistoricalMetaDatas", x => x.Id);
                    // These rows are deleted together with their data provider, independently of
                    // any connection.
                    table.ForeignKey(
                        name: "FK_HistoricalMetaDatas_DataProviders_DataProviderId",
                        column: x => x.DataProviderId,
                        principalSchema: "public",
                        principalTable: "DataProviders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ConnectionOptions stores Name and Value text pairs per connection. Nothing in the
            // schema prevents the same Name from appearing twice for one connection.
            migrationBuilder.CreateTable(
                name: "ConnectionOptions",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ConnectionId = table.Column<int>(nullable: false),
                    Name = table.Column<string>(nullable: true),
                    Value = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConnectionOptions", x => x.Id);
                    // Deleting a connection deletes its options with it.
                    table.ForeignKey(
                        name: "FK_ConnectionOptions_Connections_ConnectionId",
                        column: x => x.ConnectionId,
                        principalSchema: "public",
                        principalTable: "Connections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // An instrument belongs to a connection, not directly to a data provider. Multiplier
            // is the only nullable numeric column, so it can be left empty, whereas every int
            // column here requires a value.
            migrationBuilder.CreateTable(
                name: "Instruments",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ConnectionId = table.Column<int>(nullable: false),
                    Country = table.Column<string>(nullable: true),
                    Currency = table.Column<string>(nullable: true),
                    Description = table.Column<string>(nullable: true),
                    Exchanges = table.Column<string>(nullable: true),
                    Multiplier = table.Column<double>(nullable: true),
                    PriceIncrements = table.Column<string>(nullable: true),
                    Product = table.Column<string>(nullable: true),
                    Symbol = table.Column<string>(nullable: true),
                    TradingHours = table.Column<string>(nullable: true),
                    Type = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Instruments", x => x.Id);
                    // Removing a connection deletes its instruments, and that delete cascades on
                    // to their InstrumentInstrumentLists rows.
                    table.ForeignKey(
                        name: "FK_Instruments_Connections_ConnectionId",
                        column: x => x.ConnectionId,
                        principalSchema: "public",
                        principalTable: "Connections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Many-to-many link between Instruments and InstrumentLists, keyed by its own Id.
            // There is no unique index over the pair, so the same instrument can be linked to the
            // same list more than once.
            migrationBuilder.CreateTable(
                name: "InstrumentInstrumentLists",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    InstrumentId = table.Column<int>(nullable: false),
                    InstrumentListId = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InstrumentInstrumentLists", x => x.Id);
                    // Deleting an instrument removes it from every list but leaves the lists
                    // themselves in place.
                    table.ForeignKey(
                        name: "FK_InstrumentInstrumentLists_Instruments_InstrumentId",
                        column: x => x.InstrumentId,
                        principalSchema: "public",
                        principalTable: "Instruments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a list removes only its link rows; the instruments it contained
                    // stay.
                    table.ForeignKey(
                        name: "FK_InstrumentInstrumentLists_InstrumentLists_InstrumentListId",
                        column: x => x.InstrumentListId,
                        principalSchema: "public",
                        principalTable: "InstrumentLists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each foreign key column gets its own non-unique index. Lookups of child rows by
            // parent, and the searches that cascade deletes perform, then need not scan the whole
            // child table.
            migrationBuilder.CreateIndex(
                name: "IX_Connections_DataProviderId",
                schema: "public",
                table: "Connections",
                column: "DataProviderId");

            migrationBuilder.CreateIndex(
                name: "IX_HistoricalMetaDatas_DataProviderId",
                schema: "public",
                table: "HistoricalMetaDatas",
                column: "DataProviderId");

            migrationBuilder.CreateIndex(
                name: "IX_ConnectionOptions_ConnectionId",
                schema: "public",
                table: "ConnectionOptions",
                column: "ConnectionId");

            migrationBuilder.CreateIndex(
                name: "IX_Instruments_ConnectionId",
                schema: "public",
                table: "Instruments",
                column: "ConnectionId");

            // The link table gets two single-column indexes rather than one composite: each serves
            // lookups from one side, either the lists of an instrument or the instruments of a
            // list.
            migrationBuilder.CreateIndex(
                name: "IX_InstrumentInstrumentLists_InstrumentId",
                schema: "public",
                table: "InstrumentInstrumentLists",
                column: "InstrumentId");

            migrationBuilder.CreateIndex(
                name: "IX_InstrumentInstrumentLists_InstrumentListId",
                schema: "public",
                table: "InstrumentInstrumentLists",
                column: "InstrumentListId");
        }

        /// <summary>
        /// Drops the tables in the reverse order of their foreign keys.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The link table is dropped first because it references both Instruments and
            // InstrumentLists.
            migrationBuilder.DropTable(name: "InstrumentInstrumentLists", schema: "public");
            // Instruments and ConnectionOptions must be gone before Connections, the table they
            // reference.
            migrationBuilder.DropTable(name: "Instruments", schema: "public");
            migrationBuilder.DropTable(name: "ConnectionOptions", schema: "public");
            migrationBuilder.DropTable(name: "HistoricalMetaDatas", schema: "public");
            // Connections, and HistoricalMetaDatas before it, must be dropped before
            // DataProviders, which both reference.
            migrationBuilder.DropTable(name: "Connections", schema: "public");
            // From here to InstrumentLists, the tables have no foreign keys of their own and
            // nothing left references them, so their order among themselves does not matter.
            migrationBuilder.DropTable(name: "ViewOptions", schema: "public");
            migrationBuilder.DropTable(name: "SystemOptions", schema: "public");
            migrationBuilder.DropTable(name: "Settings", schema: "public");
            migrationBuilder.DropTable(name: "Presets", schema: "public");
            migrationBuilder.DropTable(name: "OptimizerResults", schema: "public");
            migrationBuilder.DropTable(name: "InstrumentLists", schema: "public");
            // DataProviders goes last because it was the principal table for Connections and
            // HistoricalMetaDatas.
            migrationBuilder.DropTable(name: "DataProviders", schema: "public");
        }
    }
}
