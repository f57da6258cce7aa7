/*
 * Adds an InstrumentMaps table whose rows pair two Instrument rows through FirstInstrumentId and
 * SecondInstrumentId, and can remove it again. EF Core runs Up when the migration is applied and
 * Down when it is reverted, so Down has to undo exactly what Up creates. BuildTargetModel does not
 * touch the database. It describes the whole entity model as it stands once this migration has
 * run, including seed rows and relationships, and EF Core compares against it when working out
 * later migrations. The columns, keys and indexes created in Up therefore have to agree with the
 * InstrumentMap entry in that model.
 */
using System;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace GalteVan.DB.Migrations
{
    /// <summary>
    /// DbContext ties this migration to GalteVanContext, so tooling only applies it for that
    /// context. EF Core sorts migrations by the Migration attribute's ID string and writes that ID
    /// to its history table once the migration is applied. Changing the ID makes an already
    /// migrated database look as if this step never ran.
    /// </summary>
    [DbContext(typeof(DAL.GalteVanContext))]
    [Migration("20220725090120_AddInstrumentMap")]
    public class AddInstrumentMap : Migration
    {
        /// <summary>
        /// The table is created before its indexes because CreateIndex names a table that must
        /// already exist. The foreign keys reference Instruments, so that table has to exist
        /// already when this runs.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id is the surrogate key, and the Sqlite:Autoincrement annotation is a
            // provider-specific hint for generating it on insert. Both instrument id columns are
            // non-nullable ints, so every map row must name two instruments.
            migrationBuilder.CreateTable(
                name: "InstrumentMaps",
                schema: "public",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FirstInstrumentId = table.Column<int>(nullable: false),
                    SecondInstrumentId = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // A later migration would refer to the key by the name PK_InstrumentMaps, so
                    // the name has to stay in step with the model.
                    table.PrimaryKey("PK_InstrumentMaps", x => x.Id);
                    // Cascade means that deleting an Instruments row also deletes every map row
                    // that names it as FirstInstrumentId. Together with the Connection to
                    // Instrument cascade in the model, deleting a connection removes its
                    // instruments and then their maps.
                    table.ForeignKey(
                        name: "FK_InstrumentMaps_Instruments_FirstInstrumentId",
                        column: x => x.FirstInstrumentId,
                        principalSchema: "public",
                        principalTable: "Instruments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // The second column follows the same rule, so a map row goes away when either
                    // of its two instruments is deleted.
                    table.ForeignKey(
                        name: "FK_InstrumentMaps_Instruments_SecondInstrumentId",
                        column: x => x.SecondInstrumentId,
                        principalSchema: "public",
                        principalTable: "Instruments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each foreign key column gets its own non-unique index. This matches the HasIndex
            // calls in the InstrumentMap block of the target model, so the two must change
            // together.
            migrationBuilder.CreateIndex(
                name: "IX_InstrumentMaps_FirstInstrumentId",
                schema: "public",
                table: "InstrumentMaps",
                column: "FirstInstrumentId");

            // This index is also non-unique, so one instrument can appear as the second member of
            // many map rows.
            migrationBuilder.CreateIndex(
                name: "IX_InstrumentMaps_SecondInstrumentId",
                schema: "public",
                table: "InstrumentMaps",
                column: "SecondInstrumentId");
        }

        /// <summary>
        /// Dropping the table also removes its primary key, both foreign keys and both indexes, so
        /// no separate DropIndex or DropForeignKey calls are needed. The Instruments rows are left
        /// as they are.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "InstrumentMaps",
                schema: "public");
        }

        /// <summary>
        /// The entities are referenced by type-name strings instead of CLR types, so this model
        /// still compiles when the model classes change. The entity blocks come first and the
        /// relationship blocks follow, and EF Core merges both calls made for the same name into
        /// one entity.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Entities with no explicit schema map into public, which is why every schema argument
            // in Up and Down also says public. The ProductVersion annotation records the tooling
            // that produced this model.
            modelBuilder
                .HasDefaultSchema("public")
                .HasAnnotation("ProductVersion", "2.1.4-rtm-31024");

            // Connection belongs to one DataProvider through DataProviderId. The index here backs
            // the relationship that is configured further down.
            modelBuilder.Entity("GalteVan.Model.Model.Connection", b =>
                {
                    // ValueGeneratedOnAdd lets the database supply Id on insert, so new entities
                    // leave the key at its default of 0 and EF Core reads the generated value
                    // back. Every entity below uses the same pattern.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("DataProviderId");

                    // Reference-type properties such as this string are optional when nothing else
                    // is configured, so Name may be null. Value-type properties such as
                    // DataProviderId are required.
                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.HasIndex("DataProviderId");

                    b.ToTable("Connections");
                });

            // Each row holds Name and Value strings for one connection. The relationship below
            // exposes these rows on Connection as Options and deletes them with it.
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

            // DataProvider has no foreign keys of its own and sits at the top of the cascade
            // chain. Deleting a provider removes its connections, those connections' options and
            // instruments, the instruments' map and list-link rows, and the provider's
            // HistoricalMetaDatas rows.
            modelBuilder.Entity("GalteVan.Model.Model.DataProvider", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Code");

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.ToTable("DataProviders");

                    // Seed rows need explicit key values, and they are written as anonymous
                    // objects because the entity is known here only by name. When these rows
                    // change, EF Core compares them with the previous model and emits insert,
                    // update or delete operations in the next migration. Ids 1 and 2 each carry
                    // the same text in Code and Name.
                    b.HasData(
                        new { Id = 1, Code = "DxFeed", Name = "DxFeed" },
                        new { Id = 2, Code = "InteractiveBrokers", Name = "InteractiveBrokers" }
                    );
                });

            // Each row ties a Symbol and a PeriodStart to PeriodEnd range to a DataProvider. The
            // DateTime and int columns are non-nullable, so each row stores both period bounds and
            // a DataSeriesValue.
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

            // Instrument belongs to one Connection through the required ConnectionId. All of its
            // descriptive fields are optional strings apart from Multiplier.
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

                    // Multiplier is the only nullable numeric column in this entity, so an
                    // instrument can be stored without one.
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

            // This link entity between Instrument and InstrumentList has its own surrogate Id
            // rather than a composite key. Each side has an index and a cascading relationship, so
            // a link row disappears when either its instrument or its list is deleted.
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

            // InstrumentList holds only a Name, and its members are reached through the
            // InstrumentInstrumentLists link rows.
            modelBuilder.Entity("GalteVan.Model.Model.InstrumentList", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Name");

                    b.HasKey("Id");

                    b.ToTable("InstrumentLists");
                });

            // This block must mirror what Up creates: the same table name, the two required int
            // columns and an index on each. Otherwise the next migration generated against this
            // model would try to reconcile the difference.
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

            // OptimizerResult and the entities after it have no relationships. Their Guid-named
            // columns are plain strings, so nothing in the schema checks their format.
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

            // Setting and ViewOption have the same shape, a Code string and a Data string, with no
            // index or uniqueness configured on Code.
            modelBuilder.Entity("GalteVan.Model.Model.Setting", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Code");

                    b.Property<string>("Data");

                    b.HasKey("Id");

                    b.ToTable("Settings");
                });

            // Each option row has a string Value plus separate typed columns ValueBool, ValueDate,
            // ValueDouble and ValueInt. The typed columns are non-nullable, so every row holds all
            // four whether they are used or not.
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

                    // ValueType is set only on the seed rows with Ids 3, 20, 22 and 25, and is
                    // null on the rest.
                    b.Property<string>("ValueType");

                    b.HasKey("Id");

                    b.ToTable("SystemOptions");

                    // There are 27 seed rows, with Ids 1 to 18 and 20 to 28, so no row has Id 19.
                    // Every row fills the four required typed columns, mostly with false, DateTime
                    // year 1 (DateTime.MinValue), 0.0 and 0. LogInFile is the only row whose
                    // ValueBool is true. Value is given only on Ids 4 to 18 and 26, and the other
                    // rows get null there.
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

            // This is the last entity block. The relationship blocks after it reopen earlier
            // entities by the same names to add their foreign keys.
            modelBuilder.Entity("GalteVan.Model.Model.ViewOption", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Code");

                    b.Property<string>("Data");

                    b.HasKey("Id");

                    b.ToTable("ViewOptions");
                });

            // Each relationship names the navigation on both sides. WithMany("Connections") gives
            // DataProvider a Connections collection, and Cascade deletes those connections when
            // their provider is deleted.
            modelBuilder.Entity("GalteVan.Model.Model.Connection", b =>
                {
                    b.HasOne("GalteVan.Model.Model.DataProvider", "DataProvider")
                        .WithMany("Connections")
                        .HasForeignKey("DataProviderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("GalteVan.Model.Model.ConnectionOption", b =>
                {
                    b.HasOne("GalteVan.Model.Model.Connection", "Connection")
                        .WithMany("Options")
                        .HasForeignKey("ConnectionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("GalteVan.Model.Model.HistoricalMetaData", b =>
                {
                    // WithMany() with no argument means DataProvider has no collection navigation
                    // back to these rows, but the cascade delete still applies.
                    b.HasOne("GalteVan.Model.Model.DataProvider", "DataProvider")
                        .WithMany()
                        .HasForeignKey("DataProviderId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("GalteVan.Model.Model.Instrument", b =>
                {
                    // Deleting a connection removes its instruments, and that delete cascades on
                    // to the link and map rows configured below.
                    b.HasOne("GalteVan.Model.Model.Connection", "Connection")
                        .WithMany("Instruments")
                        .HasForeignKey("ConnectionId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("GalteVan.Model.Model.InstrumentInstrumentList", b =>
                {
                    // Both sides of the link point back through collections named
                    // InstrumentInstrumentLists, one on Instrument and one on InstrumentList.
                    b.HasOne("GalteVan.Model.Model.Instrument", "Instrument")
                        .WithMany("InstrumentInstrumentLists")
                        .HasForeignKey("InstrumentId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("GalteVan.Model.Model.InstrumentList", "InstrumentList")
                        .WithMany("InstrumentInstrumentLists")
                        .HasForeignKey("InstrumentListId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("GalteVan.Model.Model.InstrumentMap", b =>
                {
                    // Two relationships to the same Instrument type need separate foreign key
                    // properties and the distinct navigation names FirstInstrument and
                    // SecondInstrument. Instrument gets no collection for either relationship, so
                    // maps are found by querying InstrumentMaps on these ids.
                    b.HasOne("GalteVan.Model.Model.Instrument", "FirstInstrument")
                        .WithMany()
                        .HasForeignKey("FirstInstrumentId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // This relationship stays in step with
                    // FK_InstrumentMaps_Instruments_SecondInstrumentId in Up, including its
                    // cascade rule.
                    b.HasOne("GalteVan.Model.Model.Instrument", "SecondInstrument")
                        .WithMany()
                        .HasForeignKey("SecondInstrumentId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
