using GalteVan.DB.DAL;
using GalteVan.DB.DAL.Repositories.Instruments;
using GalteVan.DB.DAL.Repositories.MetaDatas;
using GalteVan.DB.DAL.Repositories.OptimizerResults;
using GalteVan.DB.DAL.Repositories.Options;
using GalteVan.DB.DAL.Repositories.PerformanceResults;
using GalteVan.DB.DAL.Repositories.Presets;
using GalteVan.DB.DAL.Repositories.Settings;
using GalteVan.Model.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using System.Data.Common;
using System.Text;

namespace GalteVan.Tests
{
    /// <summary>
    /// Database jobs on a fresh SQLite file per test, created by DbContextFactory.Init and
    /// GalteVanContext.Migrate as the program does at start-up.
    /// </summary>
    public class DbTests : IDisposable
    {
        private readonly string _folder;
        private readonly DbContextFactory _factory;

        public DbTests()
        {
            // A GUID in N format makes each test instance's folder unique, so tests never share a
            // database file.
            _folder = Path.Combine(Path.GetTempPath(), "GalteVanDbTests", Guid.NewGuid().ToString("N"));
            _factory = new DbContextFactory();
            // Init must come before GetContext, since it tells the factory where the file lives.
            _factory.Init(_folder);

            using var context = _factory.GetContext();
            // This is the context's own Migrate, not Database.Migrate. One test below runs the
            // latter on its own for comparison.
            context.Migrate();
        }

        public void Dispose()
        {
            try
            {
                // If the delete throws an IOException, the folder is left behind and the test
                // result stands.
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }

        [Fact]
        public void Migrate_OnNewFile_CreatesMappedSchemaWithDefaultRows_AndRunsAgainWithoutChanges()
        {
            // After Init and Migrate, the file sits at DB/GalteVan.db3 under the folder given to
            // Init.
            Assert.True(File.Exists(Path.Combine(_folder, "DB", "GalteVan.db3")));

            using (var context = _factory.GetContext())
            {
                Assert.Empty(context.Database.GetPendingMigrations());

                foreach (var entityType in context.Model.GetEntityTypes())
                {
                    var table = entityType.GetTableName();
                    var columns = Query(context, $"PRAGMA table_info(\"{table}\")",
                        r => (Name: r.GetString(1), NotNull: r.GetInt64(3) == 1, Key: r.GetInt64(5) > 0));
                    var expected = entityType.GetProperties()
                        .Select(p => (Name: p.GetColumnName(), NotNull: !p.IsNullable, Key: p.IsPrimaryKey()))
                        .OrderBy(c => c.Name)
                        .ToList();
                    // Both sides are sorted by name, so the column order in the table does not
                    // matter.
                    Assert.Equal(expected, columns.OrderBy(c => c.Name).ToList());

                    // index_list gives each index name at column 1. Only containment is checked,
                    // so extra indexes such as SQLite's automatic ones do not fail the test.
                    var indexes = Query(context, $"PRAGMA index_list(\"{table}\")", r => r.GetString(1));
                    foreach (var index in entityType.GetIndexes())
                    {
                        Assert.Contains(index.GetDatabaseName(), indexes);
                    }

                    // foreign_key_list gives the local column at index 3, the referenced table at
                    // 2 and the on-delete action at 6, formatted the same way as the model side.
                    var foreignKeys = Query(context, $"PRAGMA foreign_key_list(\"{table}\")",
                        r => $"{r.GetString(3)}->{r.GetString(2)}:{r.GetString(6)}");
                    // Each model foreign key is described by its first property. Any delete
                    // behaviour other than Cascade is expected to appear as NO ACTION in SQLite.
                    var expectedForeignKeys = entityType.GetForeignKeys()
                        .Select(fk => $"{fk.Properties[0].GetColumnName()}->{fk.PrincipalEntityType.GetTableName()}:" +
                                      (fk.DeleteBehavior == DeleteBehavior.Cascade ? "CASCADE" : "NO ACTION"))
                        .OrderBy(x => x)
                        .ToList();
                    Assert.Equal(expectedForeignKeys, foreignKeys.OrderBy(x => x).ToList());
                }

                // The seeded providers are compared as "id:code" strings in id order.
                var providers = context.DataProviders.OrderBy(x => x.Id).Select(x => x.Id + ":" + x.Code).ToList();
                Assert.Equal(new[]
                {
                    "1:DxFeed", "2:InteractiveBrokers", "3:CQG", "4:Binance", "5:Historical Data",
                    "6:TickDataLLC", "7:Rithmic", "8:Kucoin", "9:Hyperliquid", "10:Tradovate", "11:O1Exchange", "12:Jupiter"
                }, providers);

                // The seeded option codes must have the expected count and contain no duplicates.
                var codes = context.SystemOptions.Select(x => x.Code).ToList();
                Assert.Equal(47, codes.Count);
                Assert.Equal(codes.Count, codes.Distinct().Count());
                // Spot checks on three seeds: the default API server address, a boolean option and
                // the group of another option.
                Assert.Equal("https://platform.example", context.SystemOptions.Single(x => x.Code == "ApiServerUrl").Value);
                Assert.True(context.SystemOptions.Single(x => x.Code == "ReloadOnRecompile").ValueBool);
                Assert.Equal("Alert Services", context.SystemOptions.Single(x => x.Code == "EmailHost").Group);
            }

            // The dump taken before and after a second Migrate must be the same text, covering the
            // schema and every row, so a rerun on an up-to-date file writes nothing.
            var before = Dump();
            using (var context = _factory.GetContext())
            {
                context.Migrate();
            }

            Assert.Equal(before, Dump());
        }

        [Fact]
        public void Migrate_OnExistingFile_KeepsUserValues_RestoresMissingDefaults_AndNormalizesApiServerUrl()
        {
            // Simulates user edits: a changed value, an address with spaces, capitals and a
            // trailing slash, a deleted default option, and a renamed seeded provider.
            using (var context = _factory.GetContext())
            {
                context.SystemOptions.Single(x => x.Code == "TimeZone").Value = "UTC";
                context.SystemOptions.Single(x => x.Code == "ApiServerUrl").Value = " HTTPS://Platform.Example/api/ ";
                context.SystemOptions.Remove(context.SystemOptions.Single(x => x.Code == "PriceLineColor"));
                context.DataProviders.Single(x => x.Id == 3).Code = "Renamed";
                context.SaveChanges();
            }

            using (var context = _factory.GetContext())
            {
                context.Migrate();
            }

            using (var context = _factory.GetContext())
            {
                // The user's value stays. The address is trimmed, its scheme and host are
                // lower-cased and the trailing slash is dropped. The deleted option comes back
                // with its default, the provider code is restored, and the option count is back to
                // the full seeded total.
                Assert.Equal("UTC", context.SystemOptions.Single(x => x.Code == "TimeZone").Value);
                Assert.Equal("https://platform.example/api", context.SystemOptions.Single(x => x.Code == "ApiServerUrl").Value);
                Assert.Equal("Yellow", context.SystemOptions.Single(x => x.Code == "PriceLineColor").Value);
                Assert.Equal("CQG", context.DataProviders.Single(x => x.Id == 3).Code);
                Assert.Equal(47, context.SystemOptions.Count());
            }
        }

        [Fact]
        public void DatabaseMigrate_AsTheUpdateCommandRunsIt_RenamesProviderFiveToHistoricalData()
        {
            // A separate folder inside the test's own, so this file is built only by EF's
            // Database.Migrate, without the context's Migrate step.
            var factory = new DbContextFactory();
            factory.Init(Path.Combine(_folder, "update"));

            using var context = factory.GetContext();
            context.Database.Migrate();

            // After the migrations alone, provider 5's code and name both read as this value.
            Assert.Equal("Historical Data|Historical Data",
                context.DataProviders.Where(x => x.Id == 5).Select(x => x.Code + "|" + x.Name).Single());
        }

        [Fact]
        public void Migrate_OnFileFromBeforeTheApiServerUrlUpdates_ClearsThePreFilledAddressBeforeTheDefaultIsSet()
        {
            var factory = new DbContextFactory();
            factory.Init(Path.Combine(_folder, "old"));

            using (var context = factory.GetContext())
            {
                // Migrates only up to a named earlier migration through the IMigrator service,
                // which leaves the later migrations pending.
                context.GetService<IMigrator>().Migrate("20260728000000_AddStrategyRunHistory");
                // Inserts the address option the way a file at that stage could hold it: with
                // fixed id 26 and a pre-filled address.
                context.SystemOptions.Add(new SystemOption
                {
                    Id = 26, Name = "Api server url", Code = "ApiServerUrl", Category = "General", Group = "Api",
                    Value = "https://apiserver.example/"
                });
                context.SaveChanges();
            }

            using (var context = factory.GetContext())
            {
                // Migrate applies the pending migrations, including the two whose names are
                // checked below, and the option ends up with the default address rather than the
                // pre-filled one.
                context.Migrate();

                Assert.Equal("https://api-host.example", context.SystemOptions.Single(x => x.Code == "ApiServerUrl").Value);
                var applied = context.Database.GetAppliedMigrations().ToList();
                Assert.Contains("20260728003000_ClearDefaultApiServerUrl", applied);
                Assert.Contains("20260728004000_RemoveApiServerUrlDefault", applied);
            }
        }

        [Fact]
        public async Task SystemOptions_AreReadByCodeAndId_AndUpdatesAreStored()
        {
            using (var context = _factory.GetContext())
            {
                var repository = new SystemOptionRepository(context);

                var option = await repository.GetByCode("TradeBuyColor");
                Assert.NotNull(option);
                // The seeded value of this option.
                Assert.Equal("Blue", option.Value);
                Assert.Equal(option.Id, (await repository.GetById(option.Id))?.Id);
                // An unknown code gives null, not an exception.
                Assert.Null(await repository.GetByCode("NoSuchOption"));

                var all = (await repository.GetAll()).Select(x => x.Code).ToList();
                Assert.Equal(47, all.Count);
                // GetAll returns the codes in descending ordinal order.
                Assert.Equal(all.OrderByDescending(x => x, StringComparer.Ordinal).ToList(), all);

                option.Value = "Green";
                // Update stores the change, which the new context below reads back.
                await repository.Update(option);
            }

            using (var context = _factory.GetContext())
            {
                Assert.Equal("Green", (await new SystemOptionRepository(context).GetByCode("TradeBuyColor"))?.Value);
            }
        }

        [Fact]
        public async Task InstrumentLists_AreReadWithTheirInstruments()
        {
            using (var context = _factory.GetContext())
            {
                // The instruments need a saved connection, because NewInstrument copies
                // connection.Id.
                var connection = AddConnection(context);
                // NewInstrument only builds the objects. They reach the database through the link
                // rows of the lists added below, as the final count of 3 shows.
                var es = NewInstrument(connection, "ES");
                var nq = NewInstrument(connection, "NQ");
                var cl = NewInstrument(connection, "CL");

                var repository = new InstrumentListRepository(context);
                await repository.Add(new[]
                {
                    NewList("Indexes", es, nq),
                    NewList("Energy", cl),
                    NewList("Empty")
                });
                await repository.CompleteAsync();
            }

            using (var context = _factory.GetContext())
            {
                var lists = (await new InstrumentListRepository(context).GetAll()).ToList();

                // The lists come back in the order they were added, each with its link rows and
                // their instruments loaded.
                Assert.Equal(new[] { "Indexes", "Energy", "Empty" }, lists.Select(x => x.Name));
                Assert.Equal(new[] { "ES", "NQ" },
                    lists[0].InstrumentInstrumentLists.Select(x => x.Instrument.Symbol).OrderBy(x => x));
                Assert.Equal("CL", lists[1].InstrumentInstrumentLists.Single().Instrument.Symbol);
                Assert.Empty(lists[2].InstrumentInstrumentLists);

                // Removing a list removes its links but keeps the instruments.
                var linkRepository = new InstrumentInstrumentListRepository(context);
                // One link row per instrument placed in a list: two for the first list, one for
                // the second.
                Assert.Equal(3, (await linkRepository.GetEntities()).Count());
                var listRepository = new InstrumentListRepository(context);
                listRepository.Remove(lists[0]);
                await listRepository.CompleteAsync();
            }

            using (var context = _factory.GetContext())
            {
                // Only the second list's link is left after the first list is removed.
                Assert.Single(await new InstrumentInstrumentListRepository(context).GetEntities());
                // All three instruments remain, including the two whose list was removed.
                Assert.Equal(3, context.Instruments.Count());
            }
        }

        [Fact]
        public async Task InstrumentMaps_AreReadByPageAndByInstrument_AndInstrumentsAreFoundByLocalSymbol()
        {
            int esId;
            int connectionId;
            using (var context = _factory.GetContext())
            {
                var connection = AddConnection(context);
                // Six instruments S0 to S5 on one connection, saved at once so their ids exist
                // before the maps refer to them.
                var instruments = Enumerable.Range(0, 6).Select(i => NewInstrument(connection, "S" + i)).ToList();
                context.Instruments.AddRange(instruments);
                context.SaveChanges();

                var repository = new InstrumentMapRepository(context);
                // The five maps chain neighbours (S0–S1, S1–S2 and so on up to S4–S5), so S2
                // appears in exactly two maps.
                for (var i = 0; i < 5; i++)
                {
                    await repository.Add(new InstrumentMap
                    {
                        FirstInstrumentId = instruments[i].Id,
                        SecondInstrumentId = instruments[i + 1].Id
                    });
                }

                await repository.CompleteAsync();
                // esId holds the id of S2.
                esId = instruments[2].Id;
                connectionId = connection.Id;
            }

            using (var context = _factory.GetContext())
            {
                // SQLite then returns unordered rows backwards, so a page taken before ordering shows.
                context.Database.OpenConnection();
                context.Database.ExecuteSqlRaw("PRAGMA reverse_unordered_selects=ON;");
                var repository = new InstrumentMapRepository(context);
                // The order GetAll returns is the reference that the pages must follow.
                var allIds = (await repository.GetAll()).Select(x => x.Id).ToList();
                Assert.Equal(5, allIds.Count);

                var page0 = (await repository.GetPage(0, 2)).ToList();
                var page1 = (await repository.GetPage(1, 2)).ToList();
                var page2 = (await repository.GetPage(2, 2)).ToList();
                // Pages of two: page 0 holds the first two maps, page 1 the next two, and page 2
                // the single remaining map.
                Assert.Equal(allIds.Take(2), page0.Select(x => x.Id));
                Assert.Equal(allIds.Skip(2).Take(2), page1.Select(x => x.Id));
                Assert.Equal(allIds.Skip(4), page2.Select(x => x.Id));
                // The first map on page 1 is S2–S3, and both instrument navigations are loaded.
                Assert.Equal(new[] { "S2", "S3" }, new[] { page1[0].FirstInstrument.Symbol, page1[0].SecondInstrument.Symbol });

                var byInstrument = (await repository.GetInstrumentMapByInstrument(esId)).ToList();
                // S2 appears in S1–S2 and S2–S3, either as the first or as the second instrument.
                Assert.Equal(2, byInstrument.Count);
                Assert.All(byInstrument, map => Assert.True(map.FirstInstrument.Id == esId || map.SecondInstrument.Id == esId));

                var found = new InstrumentRepository(context)
                    .FindBy(x => x.ConnectionId == connectionId && x.LocalSymbol == "S2.LOCAL")
                    .Single();
                Assert.Equal(esId, found.Id);
                // The multiplier set in NewInstrument is read back from the stored row.
                Assert.Equal(4.0, found.Multiplier);
            }
        }

        [Fact]
        public async Task HistoricalMetaData_IsStoredFoundAndWidened()
        {
            // A UTC time, compared after it is read back from the file.
            var start = new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc);
            using (var context = _factory.GetContext())
            {
                var repository = new HistoricalMetaDataRepository(context);
                // The two rows differ only in IsTest, so the FindBy below must filter on it to get
                // a single row.
                await repository.Add(NewMetaData(start, isTest: false));
                await repository.Add(NewMetaData(start, isTest: true));
                await repository.CompleteAsync();
            }

            using (var context = _factory.GetContext())
            {
                var repository = new HistoricalMetaDataRepository(context);
                var saved = repository.FindBy(x => x.Symbol == "ES" && x.DataType == "Candle" &&
                                                   x.DataProviderId == 5 && x.IsTest == false).Single();
                Assert.Equal(start, saved.PeriodStart);
                Assert.Equal("Minute", saved.DataSeriesType);
                Assert.Equal(15, saved.DataSeriesValue);

                // Widens the stored period to ten days.
                saved.PeriodEnd = start.AddDays(10);
                await repository.Update(saved);
            }

            using (var context = _factory.GetContext())
            {
                // Ordering by IsTest puts false first: the updated row ends ten days after start,
                // while the test row still ends one day after.
                var rows = context.HistoricalMetaDatas.OrderBy(x => x.IsTest).ToList();
                Assert.Equal(2, rows.Count);
                Assert.Equal(start.AddDays(10), rows[0].PeriodEnd);
                Assert.Equal(start.AddDays(1), rows[1].PeriodEnd);
            }
        }

        [Fact]
        public async Task OptimizerResults_AreReadByGuidAndId()
        {
            using (var context = _factory.GetContext())
            {
                var repository = new OptimizerResultRepository(context);
                await repository.Add(new[]
                {
                    new OptimizerResult { Guid = "g-a", Name = "Alpha", Symbol = "ES", DataSeriesType = "Minute", DataSeriesValue = 5, DateCreated = DateTime.UtcNow },
                    new OptimizerResult { Guid = "g-b", Name = "Beta", Symbol = "NQ", DataSeriesType = "Tick", DataSeriesValue = 100, DateCreated = DateTime.UtcNow }
                });
                await repository.CompleteAsync();
            }

            using (var context = _factory.GetContext())
            {
                var repository = new OptimizerResultRepository(context);
                var beta = await repository.GetByGuid("g-b");
                Assert.Equal("NQ", beta?.Symbol);
                Assert.Equal(100, beta?.DataSeriesValue);
                Assert.Equal("g-b", (await repository.GetById(beta!.Id))?.Guid);
                Assert.Null(await repository.GetByGuid("g-none"));
                // Beta, added second, comes before Alpha.
                Assert.Equal(new[] { "Beta", "Alpha" }, (await repository.GetAll()).Select(x => x.Name));
            }
        }

        [Fact]
        public async Task PerformanceResults_AreReadByGuidAndByLegacyOptimizerResultGuid()
        {
            var created = new DateTime(2025, 3, 1, 12, 0, 0);
            using (var context = _factory.GetContext())
            {
                var repository = new PerformanceResultRepository(context);
                await repository.Add(new PerformanceResult
                {
                    Guid = "p-1",
                    Name = "Backtest ES",
                    StrategyName = "Breakout",
                    Symbol = "ES",
                    StoragePath = "results/p-1.json",
                    LegacyOptimizerResultGuid = "opt-7",
                    DateCreated = created
                });
                // Every text column is optional.
                await repository.Add(new PerformanceResult { DateCreated = created.AddDays(1) });
                await repository.CompleteAsync();
            }

            using (var context = _factory.GetContext())
            {
                var repository = new PerformanceResultRepository(context);
                var byGuid = await repository.GetByGuid("p-1");
                Assert.Equal("Breakout", byGuid?.StrategyName);
                Assert.Equal("results/p-1.json", byGuid?.StoragePath);
                Assert.Equal(created, byGuid?.DateCreated);

                Assert.Equal("p-1", (await repository.GetByLegacyOptimizerResultGuid("opt-7"))?.Guid);
                Assert.Null(await repository.GetByLegacyOptimizerResultGuid("opt-8"));

                // The row added second, with the later date and no guid, comes first.
                var all = (await repository.GetAll()).ToList();
                Assert.Equal(2, all.Count);
                Assert.Null(all[0].Guid);
                Assert.Equal("p-1", all[1].Guid);
            }
        }

        [Fact]
        public async Task Presets_AreReadByGuidAndId()
        {
            using (var context = _factory.GetContext())
            {
                var repository = new PresetRepository(context);
                await repository.Add(new Preset { Name = "A preset", Guid = "pr-1", Data = "{\"x\":1}", Type = 2 });
                await repository.Add(new Preset { Name = "B preset", Guid = "pr-2", Data = "{}", Type = 1 });
                // Name, guid and data are optional.
                await repository.Add(new Preset());
                await repository.CompleteAsync();
            }

            using (var context = _factory.GetContext())
            {
                var repository = new PresetRepository(context);
                var preset = await repository.GetByGuid("pr-1");
                Assert.Equal("{\"x\":1}", preset?.Data);
                Assert.Equal(2, preset?.Type);
                Assert.Equal("pr-1", (await repository.GetById(preset!.Id))?.Guid);
                Assert.Null(await repository.GetByGuid("pr-3"));
                // Names come back in descending order, with the null name last.
                Assert.Equal(new[] { "B preset", "A preset", null }, (await repository.GetAll()).Select(x => x.Name));
            }
        }

        [Fact]
        public async Task ViewOptionsAndSettings_AreReadByCodeAndId()
        {
            using (var context = _factory.GetContext())
            {
                var viewOptions = new ViewOptionRepository(context);
                await viewOptions.Add(new ViewOption { Code = "KucoinInstruments", Data = "[\"Symbol\"]" });
                await viewOptions.Add(new ViewOption { Code = "Accounts", Data = "[]" });
                await viewOptions.CompleteAsync();

                var settings = new SettingRepository(context);
                await settings.Add(new Setting { Code = "Workspace", Data = "<ws/>" });
                await settings.Add(new Setting { Code = "Layout", Data = "<layout/>" });
                await settings.CompleteAsync();
            }

            using (var context = _factory.GetContext())
            {
                var viewOptions = new ViewOptionRepository(context);
                var viewOption = await viewOptions.GetByCode("KucoinInstruments");
                Assert.Equal("[\"Symbol\"]", viewOption?.Data);
                Assert.Equal("KucoinInstruments", (await viewOptions.GetById(viewOption!.Id))?.Code);
                Assert.Null(await viewOptions.GetByCode("Missing"));
                Assert.Equal(new[] { "KucoinInstruments", "Accounts" }, (await viewOptions.GetAll()).Select(x => x.Code));

                var settings = new SettingRepository(context);
                var setting = await settings.GetByCode("Layout");
                Assert.Equal("<layout/>", setting?.Data);
                Assert.Equal("Layout", (await settings.GetById(setting!.Id))?.Code);
                Assert.Null(await settings.GetByCode("Missing"));
                Assert.Equal(new[] { "Workspace", "Layout" }, (await settings.GetAll()).Select(x => x.Code));
            }
        }

        [Fact]
        public async Task GenericRepository_AddsUpdatesAndRemoves()
        {
            int firstId;
            using (var context = _factory.GetContext())
            {
                var repository = new SettingRepository(context);
                var settings = new[]
                {
                    new Setting { Code = "One", Data = "1" },
                    new Setting { Code = "Two", Data = "2" },
                    new Setting { Code = "Three", Data = "3" }
                };
                // Add only stages the rows; an existing comment notes they are not stored until
                // CompleteAsync.
                await repository.Add(settings);
                // Add only stages the rows until CompleteAsync.
                using (var other = _factory.GetContext())
                {
                    // A second context on the same file sees no settings yet.
                    Assert.Empty(other.Settings);
                }

                await repository.CompleteAsync();
                // CompleteAsync has saved the rows, so the first setting now has its database id.
                firstId = settings[0].Id;
            }

            using (var context = _factory.GetContext())
            {
                var repository = new SettingRepository(context);
                var first = await repository.GetEntity(firstId);
                Assert.Equal("One", first.Code);
                // An id that does not exist gives null.
                Assert.Null(await repository.GetEntity(-1));

                first.Data = "changed";
                await repository.Update(first);
            }

            using (var context = _factory.GetContext())
            {
                var repository = new SettingRepository(context);
                Assert.Equal("changed", (await repository.GetEntity(firstId)).Data);

                var all = (await repository.GetEntities()).ToArray();
                Assert.Equal(3, all.Length);
                // Removes two of the three rows in one call; "Two" is the one kept.
                repository.Remove(all.Where(x => x.Code != "Two").ToArray());
                await repository.CompleteAsync();
            }

            using (var context = _factory.GetContext())
            {
                var repository = new SettingRepository(context);
                // The filter matches every row with a code, so Single fails unless exactly one row
                // is left.
                var remaining = repository.FindBy(x => x.Code != null).Single();
                Assert.Equal("Two", remaining.Code);

                repository.Remove(remaining);
                await repository.CompleteAsync();
                Assert.Empty(await repository.GetEntities());
            }
        }

        /// <summary>
        /// Saves at once so connection.Id is set before instruments use it. Provider 3 is one of
        /// the seeded rows.
        /// </summary>
        private static Connection AddConnection(GalteVanContext context)
        {
            var connection = new Connection { DataProviderId = 3, Name = "CQG test" };
            context.Connections.Add(connection);
            context.SaveChanges();
            return connection;
        }

        private static Instrument NewInstrument(Connection connection, string symbol)
        {
            return new Instrument
            {
                ConnectionId = connection.Id,
                Symbol = symbol,
                LocalSymbol = symbol + ".LOCAL",
                Type = "FUTURE",
                Multiplier = 4
            };
        }

        /// <summary>
        /// Each link row points to both its instrument and its list and is added to the list's
        /// collection, so saving the list also saves the link and any new instrument.
        /// </summary>
        private static InstrumentList NewList(string name, params Instrument[] instruments)
        {
            var list = new InstrumentList { Name = name };
            foreach (var instrument in instruments)
            {
                list.InstrumentInstrumentLists.Add(new InstrumentInstrumentList { Instrument = instrument, InstrumentList = list });
            }

            return list;
        }

        private static HistoricalMetaData NewMetaData(DateTime start, bool isTest)
        {
            return new HistoricalMetaData
            {
                DataProviderId = 5,
                Symbol = "ES",
                DataType = "Candle",
                DataSeriesType = "Minute",
                DataSeriesValue = 15,
                PeriodStart = start,
                PeriodEnd = start.AddDays(1),
                IsTest = isTest
            };
        }

        /// <summary>
        /// Runs raw SQL on the context's own connection, opening it first if it is closed, and maps
        /// each row through read into a list.
        /// </summary>
        private static List<T> Query<T>(GalteVanContext context, string sql, Func<DbDataReader, T> read)
        {
            var connection = context.Database.GetDbConnection();
            if (connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }

            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var result = new List<T>();
            while (reader.Read())
            {
                result.Add(read(reader));
            }

            return result;
        }

        /// <summary>
        /// Every table definition and every row of the file, as text.
        /// </summary>
        private string Dump()
        {
            using var context = _factory.GetContext();
            var text = new StringBuilder();
            // Lists tables and indexes by name. The sql column is null for SQLite's automatic
            // indexes, and those are read as empty text.
            var tables = Query(context, "SELECT name, sql FROM sqlite_master WHERE type IN ('table', 'index') ORDER BY name",
                r => (Name: r.GetString(0), Sql: r.IsDBNull(1) ? "" : r.GetString(1)));
            foreach (var table in tables)
            {
                text.AppendLine(table.Name + ": " + table.Sql);
                // Only tables have rows to dump. Indexes add just their definition line.
                if (!table.Sql.StartsWith("CREATE TABLE", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Rows are ordered by the first column so the text does not depend on storage
                // order. Each value goes through Convert.ToString, and the values are joined with
                // "|".
                foreach (var row in Query(context, $"SELECT * FROM \"{table.Name}\" ORDER BY 1",
                             r => string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => Convert.ToString(r.GetValue(i))))))
                {
                    text.AppendLine(row);
                }
            }

            return text.ToString();
        }
    }
}
