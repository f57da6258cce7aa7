/*
 * Adds data provider rows with keys 5 to 7 through raw inserts and deletes the same three keys on
 * rollback. The model description then records DataProvider with all seeded rows up to key 7.
 */
using GalteVan.DB.DAL;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GalteVan.DB.Migrations
{
    [DbContext(typeof(GalteVanContext))]
    [Migration("20251018000000_AddNinjaTraderAndTickDataLLCProviders")]
    public class AddNinjaTraderAndTickDataLLCProviders : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Insert new DataProvider entries directly using SQL
            // Using INSERT OR IGNORE for SQLite to avoid duplicate key errors
            migrationBuilder.Sql("INSERT OR IGNORE INTO DataProviders (Id, Code, Name) VALUES (5, 'NinjaTrader', 'NinjaTrader')");
            // Each key has its own statement, so an existing row for one key is skipped without
            // stopping the others. If row 6 already exists, rows 5 and 7 are still added.
            migrationBuilder.Sql("INSERT OR IGNORE INTO DataProviders (Id, Code, Name) VALUES (6, 'TickDataLLC', 'TickDataLLC')");
            migrationBuilder.Sql("INSERT OR IGNORE INTO DataProviders (Id, Code, Name) VALUES (7, 'Rithmic', 'Rithmic')");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Remove the new DataProvider entries
            migrationBuilder.DeleteData(
                schema: "public",
                table: "DataProviders",
                keyColumn: "Id",
                keyValue: 5);

            // The deletions are separate statements, so a key with no row leaves the others
            // unaffected; they run in the same order Up inserted the rows.
            migrationBuilder.DeleteData(
                schema: "public",
                table: "DataProviders",
                keyColumn: "Id",
                keyValue: 6);

            migrationBuilder.DeleteData(
                schema: "public",
                table: "DataProviders",
                keyColumn: "Id",
                keyValue: 7);
        }

        /// <summary>
        /// This description covers only DataProvider, the one entity whose rows this migration
        /// touches.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasDefaultSchema("public")
                .HasAnnotation("ProductVersion", "2.1.4-rtm-31024");

            modelBuilder.Entity("GalteVan.Model.Model.DataProvider", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<string>("Code");

                b.Property<string>("Name");

                b.HasKey("Id");

                b.ToTable("DataProviders");

                // Keys 5 to 7 carry the same Code and Name values as the raw inserts, so the
                // seeded model and the stored rows agree. Keys 1 to 4 are unchanged from the
                // earlier model.
                b.HasData(
                    new { Id = 1, Code = "DxFeed", Name = "DxFeed" },
                    new { Id = 2, Code = "InteractiveBrokers", Name = "InteractiveBrokers" },
                    new { Id = 3, Code = "CQG", Name = "CQG" },
                    new { Id = 4, Code = "Binance", Name = "Binance" },
                    new { Id = 5, Code = "NinjaTrader", Name = "NinjaTrader" },
                    new { Id = 6, Code = "TickDataLLC", Name = "TickDataLLC" },
                    new { Id = 7, Code = "Rithmic", Name = "Rithmic" });
            });
#pragma warning restore 612, 618
        }
    }
}
