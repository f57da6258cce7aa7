/*
 * Adds data provider row 8 with a raw insert and removes it again by key on rollback. The model
 * description records the DataProvider entity with its seeded rows as they stand afterwards.
 */
using GalteVan.DB.DAL;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GalteVan.DB.Migrations
{
    [DbContext(typeof(GalteVanContext))]
    [Migration("20260509230555_AddKuCoinDataProvider")]
    public class AddKuCoinDataProvider : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // OR IGNORE turns the insert into a no-op when a row with key 8 is already present, so
            // the migration does not stop on a duplicate key.
            migrationBuilder.Sql("INSERT OR IGNORE INTO DataProviders (Id, Code, Name) VALUES (8, 'Kucoin', 'KuCoin')");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DeleteData(
                schema: "public",
                table: "DataProviders",
                keyColumn: "Id",
                keyValue: 8);
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasDefaultSchema("public")
                .HasAnnotation("ProductVersion", "8.0.0");

            modelBuilder.Entity("GalteVan.Model.Model.DataProvider", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd();

                b.Property<string>("Code");

                b.Property<string>("Name");

                b.HasKey("Id");

                b.ToTable("DataProviders");

                // Key 8 appears here with the same Code and Name as the raw insert. If the two
                // differed, a later model comparison would see a change and plan an update for
                // that row. Keys 1 to 7 carry over from the earlier provider migrations.
                b.HasData(
                    new { Id = 1, Code = "DxFeed", Name = "DxFeed" },
                    new { Id = 2, Code = "InteractiveBrokers", Name = "InteractiveBrokers" },
                    new { Id = 3, Code = "CQG", Name = "CQG" },
                    new { Id = 4, Code = "Binance", Name = "Binance" },
                    new { Id = 5, Code = "NinjaTrader", Name = "NinjaTrader" },
                    new { Id = 6, Code = "TickDataLLC", Name = "TickDataLLC" },
                    new { Id = 7, Code = "Rithmic", Name = "Rithmic" },
                    new { Id = 8, Code = "Kucoin", Name = "KuCoin" });
            });
#pragma warning restore 612, 618
        }
    }
}
