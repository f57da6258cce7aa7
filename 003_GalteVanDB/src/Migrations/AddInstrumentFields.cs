/*
 * Adds two optional text columns, DpId and ProviderData, to the Instruments table in the public
 * schema, and removes them again when the migration is rolled back. Up and Down mirror each other:
 * Up adds the two columns, and Down drops the same two from the same table and schema.
 * BuildTargetModel describes the whole model once Up has run. That includes every table with its
 * keys and indexes, the seeded rows of DataProviders and SystemOptions, and the foreign keys with
 * their cascade deletes. Its Instrument entity carries the two new properties, so it agrees with
 * what Up creates.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.Internal;
using GalteVan.DB.DAL;

namespace GalteVan.DB.Migrations
{
    /// <summary>
    /// The DbContext attribute ties this migration to GalteVanContext. The Migration id, with its
    /// timestamp prefix, fixes the order in which migrations are applied and recorded in the
    /// history table.
    /// </summary>
    [DbContext(typeof(GalteVanContext))]
    [Migration("20220723101953_AddInstrumentFields")]
    public class AddInstrumentFields : Migration
    {
        /// <summary>
        /// Runs when the migration is applied. Both columns are nullable, so rows already in
        /// Instruments get NULL in each and no default value is needed. Existing instruments
        /// therefore read back with DpId and ProviderData both null until something writes them.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No maximum length is given, so the column takes the provider's default type for a
            // string property.
            migrationBuilder.AddColumn<string>(
                name: "DpId",
                table: "Instruments",
                schema: "public",
                nullable: true);

            // ProviderData is added the same way; the two AddColumn calls do not depend on each
            // other, so their order does not change the resulting table.
            migrationBuilder.AddColumn<string>(
                name: "ProviderData",
                table: "Instruments",
                schema: "public",
                nullable: true);
        }

        /// <summary>
        /// Runs when the migration is reverted and undoes exactly what Up did. Dropping a column
        /// discards its values, so any DpId or ProviderData stored after Up ran is lost on rollback
        /// and does not come back if Up is applied again.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Table and schema must match the ones used in Up, or the drop names a column that is
            // not there and the rollback fails.
            migrationBuilder.DropColumn(
                name: "DpId",
                table: "Instruments",
                schema: "public");

            // Drops the second column, the counterpart of the second AddColumn in Up.
            migrationBuilder.DropColumn(
                name: "ProviderData",
                table: "Instruments",
                schema: "public");
        }

        /// <summary>
        /// Describes the full model as it stands after Up, naming each entity by its full type name
        /// as a string rather than through its class. Every table appears here, not only
        /// Instruments, because this describes the resulting state rather than the change.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The default schema public matches the schema argument passed in Up and Down, so
            // tables declared below without their own schema are placed in public.
            modelBuilder
                .HasDefaultSchema("public")
                .HasAnnotation("ProductVersion", "2.1.4-rtm-31024");

            // A connection belongs to one data provider through DataProviderId. The index on that
            // column serves lookups of a provider's connections and the joins between the two
            // tables.
            modelBuilder.Entity("GalteVan.Model.Model.Connection", b =>
                {
                    // ValueGeneratedOnAdd lets the database assign Id on insert. An entity whose
                    // Id is left at the int default of 0 gets a generated key when it is saved.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("DataProviderId");

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.HasIndex("DataProviderId");

                    b.ToTable("Connections");
                });

            // Name and Value pairs attached to one connection through ConnectionId, which is
            // indexed for fetching all options of a connection.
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

            // Providers keyed by Id with a Code and a display Name; connections and historical
            // metadata refer to them.
            modelBuilder.Entity("GalteVan.Model.Model.DataProvider", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Code");

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.ToTable("DataProviders");

                    // Seeds two providers with the fixed Ids 1 and 2. Seed rows are matched by Id
                    // when models are compared, so changing an Id here would read as deleting one
                    // row and inserting another.
                    b.HasData(
                        new { Id = 1, Code = "DxFeed", Name = "DxFeed" },
                        new { Id = 2, Code = "InteractiveBrokers", Name = "InteractiveBrokers" }
                    );
                });

            // PeriodStart and PeriodEnd are non-nullable DateTime values, so every row must carry
            // both. DataSeriesValue is a required int stored beside the DataSeriesType string.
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

            // DpId and ProviderData appear here as plain strings with no required flag, which
            // matches the nullable columns Up adds. Multiplier is the only nullable numeric
            // property, so an instrument may have no multiplier, while ConnectionId is a required
            // int.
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

                    b.Property<double?>("Multiplier");

                    b.Property<string>("PriceIncrements");

                    b.Property<string>("Product");

                    b.Property<string>("ProviderData");

                    b.Property<string>("Symbol");

                    b.Property<string>("TradingHours");

                    b.Property<string>("Type");

                    b.HasKey("Id");

                    // The index on ConnectionId supports loading all instruments of one
                    // connection, the collection named Instruments in the relationship below.
                    b.HasIndex("ConnectionId");

                    b.ToTable("Instruments");
                });

            // Links instruments to instrument lists, many to many, through a row with its own
            // generated Id rather than a key built from the two foreign keys. Neither index is
            // declared unique, so nothing in this model prevents the same instrument and list pair
            // from appearing twice.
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

            // An instrument list holds only a name; its members are reached through
            // InstrumentInstrumentLists rows.
            modelBuilder.Entity("GalteVan.Model.Model.InstrumentList", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.ToTable("InstrumentLists");
                });

            // Optimizer results stand alone, with no foreign keys. Guid and StrategyGuid are
            // stored as strings, and DateCreated is a required DateTime.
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

            // Type is stored as an int, and Data as a string with no length limit.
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

            // A Code and Data pair per row, with no relationships to other tables.
            modelBuilder.Entity("GalteVan.Model.Model.Setting", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Code");

                    b.Property<string>("Data");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            // One row per option, grouped by Category and Group. The option's value sits in Value
            // or in one of the typed columns. ValueBool, ValueDate, ValueDouble and ValueInt are
            // non-nullable, while Value and ValueType are strings that may be null.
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

                    b.Property<string>("ValueType");

                    b.HasKey("Id");

                    b.ToTable("SystemOptions");

                    // Because the four typed value columns are non-nullable, every seeded row
                    // gives each of them a value: false, the DateTime for 1 January of year 1, 0.0
                    // and 0, even when the option uses only Value. Properties left out of a row,
                    // such as Value or ValueType on many rows, stay null. ValueType is set on four
                    // rows: bool for Ids 3, 20 and 25, and int for Id 22. LogInFile, Id 25, is the
                    // only row seeded with ValueBool true.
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
                        new { Id = 28, Category = "General", Code = "ApiPassword", Group = "Api", Name = "Api password", ValueBool = false, ValueDate = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), ValueDouble = 0.0, ValueInt = 0 }
                    );
                });

            // A Code and Data pair per row, shaped like Setting and kept in its own table.
            modelBuilder.Entity("GalteVan.Model.Model.ViewOption", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Code");

                    b.Property<string>("Data");

                    b.HasKey("Id");

                    b.ToTable("ViewOptions");
                });

            // Relationships are declared after all entities, so each one refers to entity types
            // already in the model. Cascade means deleting a data provider also deletes its
            // connections.
            modelBuilder.Entity("GalteVan.Model.Model.Connection", b =>
                {
                    b.HasOne("GalteVan.Model.Model.DataProvider", "DataProvider")
                        .WithMany("Connections")
                        .HasForeignKey("DataProviderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a connection deletes its options, which the connection reaches through its
            // Options collection.
            modelBuilder.Entity("GalteVan.Model.Model.ConnectionOption", b =>
                {
                    b.HasOne("GalteVan.Model.Model.Connection", "Connection")
                        .WithMany("Options")
                        .HasForeignKey("ConnectionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // WithMany is called without a name, so DataProvider has no navigation to its
            // historical metadata and only this side holds a reference. Deleting a provider also
            // deletes its HistoricalMetaDatas rows.
            modelBuilder.Entity("GalteVan.Model.Model.HistoricalMetaData", b =>
                {
                    b.HasOne("GalteVan.Model.Model.DataProvider", "DataProvider")
                        .WithMany()
                        .HasForeignKey("DataProviderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Deleting a connection deletes its instruments, and through the join relationships
            // below, their list memberships. Deleting one data provider therefore reaches its
            // connections, their options and instruments, and those instruments'
            // InstrumentInstrumentLists rows.
            modelBuilder.Entity("GalteVan.Model.Model.Instrument", b =>
                {
                    b.HasOne("GalteVan.Model.Model.Connection", "Connection")
                        .WithMany("Instruments")
                        .HasForeignKey("ConnectionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            // Either side's delete removes the link rows but not the entity on the other side. For
            // example, deleting an InstrumentList removes its InstrumentInstrumentLists rows while
            // the instruments themselves remain.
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
#pragma warning restore 612, 618
        }
    }
}
