/*
 * Registers one more system option row, Id 29 with code ReloadOnRecompile, as a schema migration
 * for GalteVanContext. Up inserts the row with raw SQL, and Down deletes it by its key. Applying
 * and then reverting therefore leaves the table without row 29, even if that row existed before Up
 * ran. BuildTargetModel does not touch the database: it describes every entity, relationship and
 * seed row as they stand once Up has run, and EF Core uses that description when it compares
 * against the next model change. The seed entry for Id 29 in that description carries the same
 * column values that Up writes.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using GalteVan.DB.DAL;
using GalteVan.Model.Model;

#nullable disable

namespace GalteVan.DB.Migrations
{
    /// <summary>
    /// DbContext ties the migration to GalteVanContext so the tooling applies it only for that
    /// context. The Migration identifier is the key EF Core sorts migrations by, and it is recorded
    /// in the migrations history table once Up completes.
    /// </summary>
    [DbContext(typeof(GalteVanContext))]
    [Migration("20221216104558_AddReloadOnRecompileOption")]
    public class AddReloadOnRecompileOption : Migration
    {
        /// <summary>
        /// Uses raw SQL instead of InsertData so the statement can use INSERT OR IGNORE. If a row
        /// with primary key 29 is already present, the insert is skipped instead of failing, and
        /// the migration still counts as applied.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Group is wrapped in brackets because GROUP is an SQL keyword. ValueBool 1 stores
            // true. The date literal is the same value as new DateTime(1, 1, 1) used for every
            // seed row's ValueDate. Value stays NULL because this option keeps its setting in
            // ValueBool, as ValueType 'bool' marks.
            migrationBuilder.Sql(@"INSERT OR IGNORE INTO SystemOptions (Id, Category, Code, [Group], Name, Value, ValueBool, ValueDate, ValueDouble, ValueInt, ValueType) VALUES (29, 'General', 'ReloadOnRecompile', 'Project', 'Reload script on recompile', NULL, 1, '0001-01-01 00:00:00', 0.0, 0, 'bool')");
        }

        /// <summary>
        /// Reverts by primary key alone, so any value a user saved into option 29 after the upgrade
        /// is discarded with the row. A row that predated Up, and so was left alone by the ignored
        /// insert, is removed here as well.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Produces a single delete of the SystemOptions row whose Id column equals 29 in the
            // public schema. If no such row exists, the delete matches nothing.
            migrationBuilder.DeleteData(table: "SystemOptions", keyColumn: "Id", keyValue: 29, schema: "public");
        }

        /// <summary>
        /// Supplies the model this migration leads to. Entities are named by string rather than by
        /// CLR type, so the description stays valid if the model classes are later renamed or
        /// changed. Nothing here runs against the database.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The default schema applies to every table mapped below, since none of them names its
            // own schema.
            modelBuilder
                .HasDefaultSchema("public")
                .HasAnnotation("ProductVersion", "2.1.4-rtm-31024");

            // Each entity below gets an integer Id that the database generates on insert, so new
            // rows must not set it. Foreign key columns such as DataProviderId get an index, and
            // the relationship itself is declared near the end of the method.
            modelBuilder.Entity("GalteVan.Model.Model.Connection", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("DataProviderId");

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.HasIndex("DataProviderId");

                    b.ToTable("Connections");
                });

            // Options hang off a Connection through ConnectionId and are stored as name and value
            // string pairs.
            modelBuilder.Entity("GalteVan.Model.Model.ConnectionOption", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("ConnectionId");

                    b.Property<string>("Name");

                    b.Property<string>("Value");

                    b.HasKey("Id");

                    b.HasIndex("ConnectionId");

                    b.ToTable("ConnectionOptions");
                });

            // Data providers are reference rows seeded with fixed keys. Connections and historical
            // metadata point at these Ids, so changing or removing a seed key would orphan or
            // cascade-delete dependent rows.
            modelBuilder.Entity("GalteVan.Model.Model.DataProvider", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Code");

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.ToTable("DataProviders");

                    // Seed rows need explicit Ids even though Id is database-generated, because EF
                    // Core matches seed data by key when it works out later inserts, updates and
                    // deletes.
                    b.HasData(
                        new { Id = 1, Code = "DxFeed", Name = "DxFeed" },
                        new { Id = 2, Code = "InteractiveBrokers", Name = "InteractiveBrokers" }
                    );
                });

            // PeriodStart and PeriodEnd are non-nullable DateTime columns, so every metadata row
            // must carry both bounds. DataSeriesValue is a required int, while DataSeriesType may
            // be null.
            modelBuilder.Entity("GalteVan.Model.Model.HistoricalMetaData", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("DataProviderId");

                    b.Property<string>("DataSeriesType");

                    b.Property<int>("DataSeriesValue");

                    b.Property<string>("DataType");

                    b.Property<DateTime>("PeriodEnd");

                    b.Property<DateTime>("PeriodStart");

                    b.Property<string>("Symbol");

                    b.HasKey("Id");

                    b.HasIndex("DataProviderId");

                    b.ToTable("HistoricalMetaDatas");
                });

            // Multiplier is the only nullable number on Instrument. Every other column apart from
            // the key and ConnectionId is a nullable string.
            modelBuilder.Entity("GalteVan.Model.Model.Instrument", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("ConnectionId");

                    b.Property<string>("Country");

                    b.Property<string>("Currency");

                    b.Property<string>("Description");

                    b.Property<string>("DpId");

                    b.Property<string>("Exchanges");

                    b.Property<string>("LocalSymbol");

                    b.Property<double?>("Multiplier");

                    b.Property<string>("PriceIncrements");

                    b.Property<string>("Product");

                    b.Property<string>("ProviderData");

                    b.Property<string>("Symbol");

                    b.Property<string>("TradingHours");

                    b.Property<string>("Type");

                    b.HasKey("Id");

                    b.HasIndex("ConnectionId");

                    b.ToTable("Instruments");
                });

            // Join entity between instruments and lists, keyed by its own Id rather than by the
            // pair of foreign keys. Nothing in this model stops the same instrument and list pair
            // from being stored twice.
            modelBuilder.Entity("GalteVan.Model.Model.InstrumentInstrumentList", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("InstrumentId");

                    b.Property<int>("InstrumentListId");

                    b.HasKey("Id");

                    b.HasIndex("InstrumentId");

                    b.HasIndex("InstrumentListId");

                    b.ToTable("InstrumentInstrumentLists");
                });

            // A named list whose members are reached only through the join rows above.
            modelBuilder.Entity("GalteVan.Model.Model.InstrumentList", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.ToTable("InstrumentLists");
                });

            // Links two instruments through two separate foreign keys to the same Instruments
            // table. Both are indexed because each one is used on its own when rows are looked up
            // or cascaded.
            modelBuilder.Entity("GalteVan.Model.Model.InstrumentMap", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("FirstInstrumentId");

                    b.Property<int>("SecondInstrumentId");

                    b.HasKey("Id");

                    b.HasIndex("FirstInstrumentId");

                    b.HasIndex("SecondInstrumentId");

                    b.ToTable("InstrumentMaps");
                });

            // Guid and StrategyGuid are stored as plain strings, and DateCreated is a required
            // DateTime. No relationship is declared for this entity, so its rows are never removed
            // by cascades from other tables.
            modelBuilder.Entity("GalteVan.Model.Model.OptimizerResult", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("DataSeriesType");

                    b.Property<int>("DataSeriesValue");

                    b.Property<DateTime>("DateCreated");

                    b.Property<string>("Guid");

                    b.Property<string>("Name");

                    b.Property<string>("StrategyGuid");

                    b.Property<string>("StrategyVersion");

                    b.Property<string>("Symbol");

                    b.HasKey("Id");

                    b.ToTable("OptimizerResults");
                });

            // Type is a required int, while Data, Guid and Name are optional strings.
            modelBuilder.Entity("GalteVan.Model.Model.Preset", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Data");

                    b.Property<string>("Guid");

                    b.Property<string>("Name");

                    b.Property<int>("Type");

                    b.HasKey("Id");

                    b.ToTable("Presets");
                });

            // Settings hold a code and a data string, with no relationships to other tables.
            modelBuilder.Entity("GalteVan.Model.Model.Setting", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Code");

                    b.Property<string>("Data");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            // Holds one typed value per option. Value is a nullable string, while ValueBool,
            // ValueDate, ValueDouble and ValueInt are non-nullable, so every row must fill all
            // four, even when unused.
            modelBuilder.Entity("GalteVan.Model.Model.SystemOption", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Category");

                    b.Property<string>("Code");

                    b.Property<string>("Group");

                    b.Property<string>("Name");

                    b.Property<string>("Value");

                    b.Property<bool>("ValueBool");

                    b.Property<DateTime>("ValueDate");

                    b.Property<double>("ValueDouble");

                    b.Property<int>("ValueInt");

                    // In the seed rows, ValueType names the column that carries the setting. Rows
                    // marked bool, such as Id 25 and Id 29, use ValueBool, and Id 22 is marked
                    // int. Rows with no ValueType that hold a setting use the Value string, for
                    // example Id 4 with Blue.
                    b.Property<string>("ValueType");

                    b.HasKey("Id");

                    b.ToTable("SystemOptions");

                    // The Id 29 entry must stay in this seed list and match Up's insert.
                    // Otherwise, the next generated migration would treat the row as new and emit
                    // another insert, or treat it as deleted. The zero values and DateTime(1, 1,
                    // 1) in every row only satisfy the non-nullable columns.
                    b.HasData(
                        new { Id = 1, Category = "General", Code = "CstPrjPath", Group = "Project", Name = "Custom project path", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 2, Category = "General", Code = "CstPrjDllPath", Group = "Project", Name = "Custom project dll path", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 3, Category = "General", Code = "CompileDebug", Group = "Project", Name = "Compile in debug", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0, ValueType = "bool" },
                        new { Id = 4, Category = "General", Code = "TradeBuyColor", Group = "Display", Name = "Trade buy color", Value = "Blue", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 5, Category = "General", Code = "TradeSellColor", Group = "Display", Name = "Trade sell color", Value = "Magenta", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 6, Category = "General", Code = "DownBarColor", Group = "Display", Name = "Color for down bars", Value = "Red", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 7, Category = "General", Code = "UpBarColor", Group = "Display", Name = "Color for up bars", Value = "LimeGreen", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 8, Category = "General", Code = "CandleOutlineColor", Group = "Display", Name = "Candle body outline color", Value = "Black", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 9, Category = "General", Code = "CandleWickColor", Group = "Display", Name = "Candle wick color", Value = "Black", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 10, Category = "General", Code = "ChartBackgroundColor", Group = "Display", Name = "Chart background color", Value = "White", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 11, Category = "General", Code = "ChartVGridColor", Group = "Display", Name = "Chart vertical grid color", Value = "LightGray", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 12, Category = "General", Code = "ChartHGridColor", Group = "Display", Name = "Chart horizontal grid color", Value = "LightGray", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 13, Category = "General", Code = "TextColor", Group = "Display", Name = "Chart axis text color", Value = "Black", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 14, Category = "General", Code = "IndicatorSeparatorColor", Group = "Display", Name = "Indicator separator color", Value = "LightGray", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 15, Category = "General", Code = "IndicatorSeparatorWidth", Group = "Display", Name = "Indicator separator width", Value = "1", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 16, Category = "General", Code = "PlotExecutions", Group = "Display", Name = "Plot executions", Value = "1", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 17, Category = "General", Code = "MarkerTextColor", Group = "Display", Name = "Marker text color", Value = "Black", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 18, Category = "General", Code = "TimeZone", Group = "Preferences", Name = "Time zone", Value = "", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 20, Category = "Calculation", Code = "CalculateSimulation", Group = "Optimizer", Name = "Calculate simulation", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0, ValueType = "bool" },
                        new { Id = 21, Category = "General", Code = "EmailHost", Group = "Email", Name = "Email host", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 22, Category = "General", Code = "EmailPort", Group = "Email", Name = "Email port", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0, ValueType = "int" },
                        new { Id = 23, Category = "General", Code = "EmailUsername", Group = "Email", Name = "Email username", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 24, Category = "General", Code = "EmailPassword", Group = "Email", Name = "Email password", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 25, Category = "General", Code = "LogInFile", Group = "Preferences", Name = "Log in file", ValueBool = true, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0, ValueType = "bool" },
                        new { Id = 26, Category = "General", Code = "ApiServerUrl", Group = "Api", Name = "Api server url", Value = "", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 27, Category = "General", Code = "ApiUserName", Group = "Api", Name = "Api username", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 28, Category = "General", Code = "ApiPassword", Group = "Api", Name = "Api password", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 },
                        new { Id = 29, Category = "General", Code = "ReloadOnRecompile", Group = "Project", Name = "Reload script on recompile", ValueBool = true, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0, ValueType = "bool" }
                    );
                });

            // Same shape as Setting: a code and a data string under a generated key.
            modelBuilder.Entity("GalteVan.Model.Model.ViewOption", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Code");

                    b.Property<string>("Data");

                    b.HasKey("Id");

                    b.ToTable("ViewOptions");
                });

            // Every relationship below cascades on delete. Deleting a DataProvider removes its
            // Connections, which removes their ConnectionOptions and Instruments. That in turn
            // removes the InstrumentInstrumentLists and InstrumentMaps rows that point at those
            // instruments.
            modelBuilder.Entity("GalteVan.Model.Model.Connection", b =>
                {
                    b.HasOne("GalteVan.Model.Model.DataProvider", "DataProvider")
                        .WithMany("Connections")
                        .HasForeignKey("DataProviderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Options are required children of a Connection and are deleted with it. Connection
            // exposes them through its Options navigation.
            modelBuilder.Entity("GalteVan.Model.Model.ConnectionOption", b =>
                {
                    b.HasOne("GalteVan.Model.Model.Connection", "Connection")
                        .WithMany("Options")
                        .HasForeignKey("ConnectionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // WithMany has no argument, so DataProvider has no collection navigation for its
            // historical metadata, while the foreign key and cascade still apply. Deleting
            // provider 1 or 2 removes every metadata row that refers to it.
            modelBuilder.Entity("GalteVan.Model.Model.HistoricalMetaData", b =>
                {
                    b.HasOne("GalteVan.Model.Model.DataProvider", "DataProvider")
                        .WithMany()
                        .HasForeignKey("DataProviderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // An Instrument belongs to exactly one Connection through the required ConnectionId.
            // Deleting the connection removes its instruments and everything that cascades from
            // them.
            modelBuilder.Entity("GalteVan.Model.Model.Instrument", b =>
                {
                    b.HasOne("GalteVan.Model.Model.Connection", "Connection")
                        .WithMany("Instruments")
                        .HasForeignKey("ConnectionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // The join row is deleted when either side goes away. Removing a list drops its
            // membership rows but leaves the instruments, and removing an instrument drops it from
            // every list.
            modelBuilder.Entity("GalteVan.Model.Model.InstrumentInstrumentList", b =>
                {
                    b.HasOne("GalteVan.Model.Model.Instrument", "Instrument")
                        .WithMany("InstrumentInstrumentLists")
                        .HasForeignKey("InstrumentId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("GalteVan.Model.Model.InstrumentList", "InstrumentList")
                        .WithMany("InstrumentInstrumentLists")
                        .HasForeignKey("InstrumentListId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // There are two cascade paths from Instrument into InstrumentMaps. Deleting an
            // instrument removes every map row where it appears as either the first or the second
            // instrument. Neither side has a collection navigation back to the maps.
            modelBuilder.Entity("GalteVan.Model.Model.InstrumentMap", b =>
                {
                    b.HasOne("GalteVan.Model.Model.Instrument", "FirstInstrument")
                        .WithMany()
                        .HasForeignKey("FirstInstrumentId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("GalteVan.Model.Model.Instrument", "SecondInstrument")
                        .WithMany()
                        .HasForeignKey("SecondInstrumentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
