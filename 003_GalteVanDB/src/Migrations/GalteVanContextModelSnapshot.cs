/*
 * Holds EF Core's snapshot of the GalteVanContext model, which migration tooling compares with the
 * current model to work out the next migration. It maps DataProvider to a public.DataProviders
 * table with a generated integer key and two text columns, and it seeds seven provider rows.
 */
using GalteVan.DB.DAL;
using GalteVan.Model.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace GalteVan.DB.Migrations
{
    /// <summary>
    /// This attribute ties the snapshot to GalteVanContext, so tooling uses it for that context's
    /// migrations.
    /// </summary>
    [DbContext(typeof(GalteVanContext))]
    internal class GalteVanContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            // Tables default to the public schema. ProductVersion records the EF Core version that
            // wrote this snapshot.
            modelBuilder.HasDefaultSchema("public").HasAnnotation("ProductVersion", "9.0.10");

            modelBuilder.Entity("GalteVan.Model.Model.DataProvider", b =>
            {
                // ValueGeneratedOnAdd lets the database assign Id on insert, while the seed rows
                // below still carry explicit Ids.
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // Neither Code nor Name is marked IsRequired, so both columns are nullable.
                b.Property<string>("Code")
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("DataProviders", "public");

                // Seed rows are matched by Id. If a row is edited or removed in the model, the
                // next migration emits an update or delete for that Id, so Ids 1 to 7 need to stay
                // stable.
                b.HasData(
                    new
                    {
                        Id = 1,
                        Code = "DxFeed",
                        Name = "DxFeed"
                    },
                    new
                    {
                        Id = 2,
                        Code = "InteractiveBrokers",
                        Name = "InteractiveBrokers"
                    },
                    new
                    {
                        Id = 3,
                        Code = "CQG",
                        Name = "CQG"
                    },
                    new
                    {
                        Id = 4,
                        Code = "Binance",
                        Name = "Binance"
                    },
                    new
                    {
                        Id = 5,
                        Code = "NinjaTrader",
                        Name = "NinjaTrader"
                    },
                    new
                    {
                        Id = 6,
                        Code = "TickDataLLC",
                        Name = "TickDataLLC"
                    },
                    new
                    {
                        Id = 7,
                        Code = "Rithmic",
                        Name = "Rithmic"
                    });
            });
#pragma warning restore 612, 618
        }
    }
}
