/*
 * Defines the Entity Framework Core context for a SQLite database. It holds the connection string,
 * exposes one table set per model type, and shapes the schema by marking which columns may hold
 * null and which column groups are indexed or unique. Model building runs the per-entity
 * configuration steps and then hands the builder to Seed. Callers build the context with a
 * connection string and call Migrate before other use. Migrate applies pending migrations, then
 * makes one SaveChanges call that inserts or renames the fixed data provider rows and adds any
 * missing system option rows, leaving stored option values alone.
 */
using GalteVan.Model.Model;
using GalteVan.Model.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using System;
using System.Linq;
using GalteVan.DB.Seed;

namespace GalteVan.DB.DAL
{
    /// <summary>
    /// Configuration comes only from OnConfiguring and the string passed to the constructor, since
    /// no DbContextOptions object is accepted. Entities loaded or added by Migrate stay tracked by
    /// the instance that ran it.
    /// </summary>
    public class GalteVanContext : DbContext
    {
        /********************************************************************/
        public GalteVanContext(
            string connectionString
        )
        {
            // Stored as given; nothing checks it until OnConfiguring passes it to the SQLite
            // provider.
            ConnectionString = connectionString;
        }
        /********************************************************************/
        public string ConnectionString { get; }
        /********************************************************************/
        public DbSet<SystemOption> SystemOptions { get; set; }
        /// <summary>
        /// Each set here becomes a table in the model. The configuration methods below adjust only
        /// some of them; the rest follow EF Core conventions and whatever their model classes
        /// declare.
        /// </summary>
        public DbSet<Connection> Connections { get; set; }
        public DbSet<ConnectionOption> ConnectionOptions { get; set; }
        public DbSet<Instrument> Instruments { get; set; }
        public DbSet<InstrumentList> InstrumentLists { get; set; }
        public DbSet<InstrumentMap> InstrumentMaps { get; set; }
        public DbSet<InstrumentInstrumentList> InstrumentInstrumentLists { get; set; }
        public DbSet<HistoricalMetaData> HistoricalMetaDatas { get; set; }
        public DbSet<ContinuousFuturesRollMetaData> ContinuousFuturesRollMetaDatas { get; set; }
        public DbSet<OptimizerResult> OptimizerResults { get; set; }
        public DbSet<PerformanceResult> PerformanceResults { get; set; }
        public DbSet<StrategyRunHistory> StrategyRunHistory { get; set; }
        public DbSet<AIAgentChartMemory> AIAgentChartMemories { get; set; }
        public DbSet<AIAgentFeedbackMemory> AIAgentFeedbackMemories { get; set; }
        public DbSet<AIAgentPredictionJournal> AIAgentPredictionJournals { get; set; }
        public DbSet<Preset> Presets { get; set; }
        public DbSet<ViewOption> ViewOptions { get; set; }
        public DbSet<Setting> Settings { get; set; }
        public DbSet<DataProvider> DataProviders { get; set; }
        /********************************************************************/
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite(ConnectionString, options =>
            {
                // Every command sent through this context gets a 10-second timeout. A query or
                // migration step held up longer than that, for example by a lock another process
                // holds on the SQLite file, raises an exception instead of waiting on.
                options.CommandTimeout(10);
            });

            optionsBuilder.ConfigureWarnings(warnings =>
            {
                // PendingModelChangesWarning reports that the model differs from the latest
                // migration snapshot. Ignoring it keeps Database.Migrate in Migrate from throwing
                // for that reason, so such a difference passes without notice at startup.
                warnings.Ignore(RelationalEventId.PendingModelChangesWarning);
            });
        }
        /********************************************************************/
        protected override void OnModelCreating(
            ModelBuilder modelBuilder
        )
        {
            // Sets the schema name used for every table that does not name its own.
            modelBuilder.HasDefaultSchema("public");
            base.OnModelCreating(modelBuilder);
            // The configure steps run after the base call, and Seed is called last, once every one
            // of them has run. Each step touches a different entity type, so their order among
            // themselves has no effect.
            ConfigurePresets(modelBuilder);
            ConfigurePerformanceResults(modelBuilder);
            ConfigureStrategyRunHistory(modelBuilder);
            ConfigureContinuousFuturesRollMetaData(modelBuilder);
            ConfigureAIAgentChartMemories(modelBuilder);
            ConfigureAIAgentLearning(modelBuilder);
            modelBuilder.Seed();
        }

        /// <summary>
        /// Makes the descriptive columns of a futures roll record required and allows one row per
        /// roll point through a unique index. Example: two rows with the same provider, test flag,
        /// root symbol, series type and value, merge mode and policy version but roll times an hour
        /// apart are both allowed. A second row matching all eight columns makes SaveChanges fail
        /// with a unique constraint error.
        /// </summary>
        private static void ConfigureContinuousFuturesRollMetaData(ModelBuilder modelBuilder)
        {
            var entity = modelBuilder.Entity<ContinuousFuturesRollMetaData>();

            // IsRequired makes each of these columns NOT NULL, so saving a roll record with any of
            // them null fails at the database.
            entity.Property(x => x.RootSymbol)
                .IsRequired();

            entity.Property(x => x.FromContract)
                .IsRequired();

            entity.Property(x => x.ToContract)
                .IsRequired();

            entity.Property(x => x.DataSeriesType)
                .IsRequired();

            entity.Property(x => x.PolicyVersion)
                .IsRequired();

            // SQLite treats nulls in a unique index as distinct. If any of these columns holds
            // null in two rows, those rows do not conflict even when every other column matches.
            entity.HasIndex(x => new
            {
                x.DataProviderId,
                x.IsTest,
                x.RootSymbol,
                x.DataSeriesType,
                x.DataSeriesValue,
                x.MergeMode,
                x.PolicyVersion,
                x.RollTimeUtc
            })
                .IsUnique();
        }

        /// <summary>
        /// Makes three Preset columns nullable, so a preset can be saved with no name, Guid or
        /// data. IsRequired(false) overrides whatever non-null rule the model class would otherwise
        /// imply for each column.
        /// </summary>
        private static void ConfigurePresets(ModelBuilder modelBuilder)
        {
            var preset = modelBuilder.Entity<Preset>();

            preset.Property(x => x.Name)
                .IsRequired(false);

            preset.Property(x => x.Guid)
                .IsRequired(false);

            preset.Property(x => x.Data)
                .IsRequired(false);
        }

        /// <summary>
        /// Sets up the two learning tables. Feedback and prediction journal rows may leave every
        /// listed field null, and each table gets two non-unique indexes for its lookups.
        /// </summary>
        private static void ConfigureAIAgentLearning(ModelBuilder modelBuilder)
        {
            var feedback = modelBuilder.Entity<AIAgentFeedbackMemory>();

            // IsRequired(false) makes each listed column nullable, so any of these fields may be
            // missing when a feedback row is saved.
            feedback.Property(x => x.Kind).IsRequired(false);
            feedback.Property(x => x.Symbol).IsRequired(false);
            feedback.Property(x => x.TimeFrame).IsRequired(false);
            feedback.Property(x => x.Intent).IsRequired(false);
            feedback.Property(x => x.UserText).IsRequired(false);
            feedback.Property(x => x.AssistantText).IsRequired(false);
            feedback.Property(x => x.Note).IsRequired(false);

            // Symbol leads the key, so this index serves lookups by symbol, by symbol and time
            // frame, and by creation time within one symbol and time frame. A query on time frame
            // or creation time alone cannot use it.
            feedback.HasIndex(x => new
            {
                x.Symbol,
                x.TimeFrame,
                x.CreatedAtUtc
            });

            // A separate single-column index, so filtering by Kind alone does not need the
            // composite index above.
            feedback.HasIndex(x => x.Kind);

            var journal = modelBuilder.Entity<AIAgentPredictionJournal>();

            // The same nullable rule as for feedback rows, applied to the journal's own text
            // fields, including its snapshot key.
            journal.Property(x => x.Symbol).IsRequired(false);
            journal.Property(x => x.TimeFrame).IsRequired(false);
            journal.Property(x => x.Intent).IsRequired(false);
            journal.Property(x => x.Bias).IsRequired(false);
            journal.Property(x => x.UserText).IsRequired(false);
            journal.Property(x => x.AssistantText).IsRequired(false);
            journal.Property(x => x.SnapshotKey).IsRequired(false);

            // Same leading-column rule as the feedback index, keyed on the last bar time instead
            // of the creation time.
            journal.HasIndex(x => new
            {
                x.Symbol,
                x.TimeFrame,
                x.LastBarTime
            });

            // Lets queries filter or order journal rows by resolution time without scanning the
            // table.
            journal.HasIndex(x => x.ResolvedAtUtc);
        }

        /// <summary>
        /// Chart memory rows get the same symbol, time frame and last bar time index as the
        /// prediction journal, plus an index on SnapshotKey.
        /// </summary>
        private static void ConfigureAIAgentChartMemories(ModelBuilder modelBuilder)
        {
            var memory = modelBuilder.Entity<AIAgentChartMemory>();

            memory.Property(x => x.Symbol).IsRequired(false);
            memory.Property(x => x.TimeFrame).IsRequired(false);
            memory.Property(x => x.Summary).IsRequired(false);
            memory.Property(x => x.CandleCsv).IsRequired(false);
            memory.Property(x => x.IndicatorSummary).IsRequired(false);
            memory.Property(x => x.StrategySummary).IsRequired(false);
            memory.Property(x => x.ChartTraderSummary).IsRequired(false);
            memory.Property(x => x.SnapshotKey).IsRequired(false);

            memory.HasIndex(x => new
            {
                x.Symbol,
                x.TimeFrame,
                x.LastBarTime
            });

            // Not unique, so several memory rows may share one snapshot key, and a lookup by key
            // can return more than one row.
            memory.HasIndex(x => x.SnapshotKey);
        }

        /// <summary>
        /// Marks fourteen performance result columns optional, so a result row can be saved with
        /// any of them missing.
        /// </summary>
        private static void ConfigurePerformanceResults(ModelBuilder modelBuilder)
        {
            var performanceResult = modelBuilder.Entity<PerformanceResult>();

            performanceResult.Property(x => x.Guid)
                .IsRequired(false);

            performanceResult.Property(x => x.Name)
                .IsRequired(false);

            performanceResult.Property(x => x.ResultType)
                .IsRequired(false);

            performanceResult.Property(x => x.Status)
                .IsRequired(false);

            performanceResult.Property(x => x.StrategyGuid)
                .IsRequired(false);

            performanceResult.Property(x => x.StrategyName)
                .IsRequired(false);

            performanceResult.Property(x => x.StrategyVersion)
                .IsRequired(false);

            performanceResult.Property(x => x.Symbol)
                .IsRequired(false);

            performanceResult.Property(x => x.AccountName)
                .IsRequired(false);

            performanceResult.Property(x => x.ConnectionName)
                .IsRequired(false);

            performanceResult.Property(x => x.DataSeriesType)
                .IsRequired(false);

            performanceResult.Property(x => x.BarType)
                .IsRequired(false);

            performanceResult.Property(x => x.StoragePath)
                .IsRequired(false);

            performanceResult.Property(x => x.LegacyOptimizerResultGuid)
                .IsRequired(false);
        }

        /// <summary>
        /// Run history works the other way round. The nine listed columns are NOT NULL, so a run
        /// cannot be saved until its correlation id, mode, work item name, strategy identity,
        /// symbol, data series and configuration JSON are all set.
        /// </summary>
        private static void ConfigureStrategyRunHistory(ModelBuilder modelBuilder)
        {
            var strategyRunHistory = modelBuilder.Entity<StrategyRunHistory>();

            strategyRunHistory.Property(x => x.RunCorrelationId)
                .IsRequired();

            strategyRunHistory.Property(x => x.Mode)
                .IsRequired();

            strategyRunHistory.Property(x => x.WorkItemName)
                .IsRequired();

            strategyRunHistory.Property(x => x.StrategyGuid)
                .IsRequired();

            strategyRunHistory.Property(x => x.StrategyName)
                .IsRequired();

            strategyRunHistory.Property(x => x.StrategyVersion)
                .IsRequired();

            strategyRunHistory.Property(x => x.Symbol)
                .IsRequired();

            strategyRunHistory.Property(x => x.DataSeries)
                .IsRequired();

            strategyRunHistory.Property(x => x.ConfigurationJson)
                .IsRequired();

            // Unique, so each correlation id identifies at most one run row. Saving a second row
            // with the same id makes the whole SaveChanges call fail.
            strategyRunHistory.HasIndex(x => x.RunCorrelationId)
                .IsUnique();

            // IsFavorite leads the key, so a query for favourite runs ordered by completion time
            // can read this index in order.
            strategyRunHistory.HasIndex(x => new
            {
                x.IsFavorite,
                x.CompletedAtUtc
            });
        }
        /********************************************************************/
        public void Migrate()
        {
            // Applies any pending migrations, creating the database if absent. This must come
            // before the seed step, whose queries need the tables to exist.
            Database.Migrate();
            // Runs on every call, not only for a new database. Providers are matched by Id or Code
            // and options by Code, so repeated calls add nothing twice.
            EnsureRequiredSeedData();
        }
        /********************************************************************/
        private void EnsureRequiredSeedData()
        {
            EnsureDataProviders();
            EnsureSystemOptions();
            // Both steps above only stage changes in the change tracker. This single SaveChanges
            // writes them in one transaction, so a failure such as a primary key clash leaves none
            // of this pass's inserts or updates in the database.
            SaveChanges();
        }
        /********************************************************************/
        private void EnsureDataProviders()
        {
            // Ids 1 to 12 and their Codes are fixed, and provider rows match on either one. The
            // KuCoin entry has Code "Kucoin" with a different case, so lookups that compare Codes
            // exactly must use that spelling.
            var providers = new[]
            {
                new DataProvider
                {
                    Id = 1,
                    Name = "DxFeed",
                    Code = "DxFeed",
                },
                new DataProvider
                {
                    Id = 2,
                    Name = "InteractiveBrokers",
                    Code = "InteractiveBrokers",
                },
                new DataProvider
                {
                    Id = 3,
                    Name = "CQG",
                    Code = "CQG",
                },
                new DataProvider
                {
                    Id = 4,
                    Name = "Binance",
                    Code = "Binance",
                },
                new DataProvider
                {
                    Id = 5,
                    Name = "Historical Data",
                    Code = "Historical Data",
                },
                new DataProvider
                {
                    Id = 6,
                    Name = "TickDataLLC",
                    Code = "TickDataLLC",
                },
                new DataProvider
                {
                    Id = 7,
                    Name = "Rithmic",
                    Code = "Rithmic",
                },
                new DataProvider
                {
                    Id = 8,
                    Name = "KuCoin",
                    Code = "Kucoin",
                },
                new DataProvider
                {
                    Id = 9,
                    Name = "Hyperliquid",
                    Code = "Hyperliquid",
                },
                new DataProvider
                {
                    Id = 10,
                    Name = "Tradovate",
                    Code = "Tradovate",
                },
                new DataProvider
                {
                    Id = 11,
                    Name = "o1.exchange",
                    Code = "O1Exchange",
                },
                new DataProvider
                {
                    Id = 12,
                    Name = "Jupiter",
                    Code = "Jupiter",
                },
            };

            // Each lookup is a database query, so it sees saved rows but not providers added
            // earlier in this loop. No Id or Code repeats in the array, so that gap cannot produce
            // duplicates.
            foreach (var provider in providers)
            {
                // A row matching either the Id or the Code counts as the same provider. Example: a
                // saved row with Id 8 and an older code keeps Id 8 and gets its Name and Code
                // overwritten. A row with another Id but the same Code is also matched, and it
                // keeps its own Id.
                var existing = DataProviders.FirstOrDefault(existing =>
                    existing.Id == provider.Id || existing.Code == provider.Code);

                if (existing == null)
                {
                    // Inserted with the fixed Id from the array, not one chosen by the database.
                    DataProviders.Add(provider);
                }
                else
                {
                    // Overwrites the stored Name and Code with the listed ones. EF Core compares
                    // against the loaded values, so an unchanged row produces no UPDATE.
                    existing.Name = provider.Name;
                    existing.Code = provider.Code;
                }
            }
        }
        /********************************************************************/
        private void EnsureSystemOptions()
        {
            // Default rows for application settings, arranged by Category and Group. Value holds
            // text, ValueType marks typed options, and ValueBool or ValueDouble holds a typed
            // default where one is given. Example: the price axis font size has Value "11" and
            // ValueDouble 11 together. Ids run from 1 to 48 with 19 unused.
            var options = new[]
            {
                new SystemOption
                {
                    // Ids are used only when a row is inserted, because matching below is by Code
                    // alone. A new option needs a new Code and also an Id no saved row already
                    // uses, or the single SaveChanges fails.
                    Id = 1,
                    Name = "Custom project path",
                    Code = "CstPrjPath",
                    Category = "General",
                    Group = "Project",
                },
                new SystemOption
                {
                    Id = 2,
                    Name = "Custom project dll path",
                    Code = "CstPrjDllPath",
                    Category = "General",
                    Group = "Project",
                },
                new SystemOption
                {
                    Id = 3,
                    Name = "Compile in debug",
                    Code = "CompileDebug",
                    Category = "General",
                    Group = "Project",
                    ValueType = "bool",
                },
                new SystemOption
                {
                    Id = 4,
                    Name = "Trade buy color",
                    Code = "TradeBuyColor",
                    Category = "General",
                    Group = "Display",
                    Value = "Blue",
                },
                new SystemOption
                {
                    Id = 5,
                    Name = "Trade sell color",
                    Code = "TradeSellColor",
                    Category = "General",
                    Group = "Display",
                    Value = "Magenta",
                },
                new SystemOption
                {
                    Id = 6,
                    Name = "Color for down bars",
                    Code = "DownBarColor",
                    Category = "General",
                    Group = "Display",
                    Value = "Red",
                },
                new SystemOption
                {
                    Id = 7,
                    Name = "Color for up bars",
                    Code = "UpBarColor",
                    Category = "General",
                    Group = "Display",
                    Value = "LimeGreen",
                },
                new SystemOption
                {
                    Id = 8,
                    Name = "Candle body outline color",
                    Code = "CandleOutlineColor",
                    Category = "General",
                    Group = "Display",
                    Value = "Black",
                },
                new SystemOption
                {
                    Id = 9,
                    Name = "Candle wick color",
                    Code = "CandleWickColor",
                    Category = "General",
                    Group = "Display",
                    Value = "Black",
                },
                new SystemOption
                {
                    Id = 10,
                    Name = "Chart background color",
                    Code = "ChartBackgroundColor",
                    Category = "General",
                    Group = "Display",
                    Value = "White",
                },
                new SystemOption
                {
                    Id = 11,
                    Name = "Chart vertical grid color",
                    Code = "ChartVGridColor",
                    Category = "General",
                    Group = "Display",
                    Value = "LightGray",
                },
                new SystemOption
                {
                    Id = 12,
                    Name = "Chart horizontal grid color",
                    Code = "ChartHGridColor",
                    Category = "General",
                    Group = "Display",
                    Value = "LightGray",
                },
                new SystemOption
                {
                    Id = 13,
                    Name = "Chart axis text color",
                    Code = "TextColor",
                    Category = "General",
                    Group = "Display",
                    Value = "Black",
                },
                new SystemOption
                {
                    Id = 14,
                    Name = "Indicator separator color",
                    Code = "IndicatorSeparatorColor",
                    Category = "General",
                    Group = "Display",
                    Value = "LightGray",
                },
                new SystemOption
                {
                    Id = 15,
                    Name = "Indicator separator width",
                    Code = "IndicatorSeparatorWidth",
                    Category = "General",
                    Group = "Display",
                    Value = "1",
                },
                new SystemOption
                {
                    Id = 16,
                    Name = "Plot executions",
                    Code = "PlotExecutions",
                    Category = "General",
                    Group = "Display",
                    Value = "1",
                },
                new SystemOption
                {
                    Id = 17,
                    Name = "Marker text color",
                    Code = "MarkerTextColor",
                    Category = "General",
                    Group = "Display",
                    Value = "Black",
                },
                new SystemOption
                {
                    Id = 18,
                    Name = "Time zone",
                    Code = "TimeZone",
                    Category = "General",
                    Group = "Preferences",
                    Value = "",
                },
                new SystemOption
                {
                    Id = 20,
                    Name = "Calculate simulation",
                    Code = "CalculateSimulation",
                    Category = "Calculation",
                    Group = "Optimizer",
                    ValueType = "bool",
                },
                new SystemOption
                {
                    Id = 21,
                    Name = "Email host",
                    Code = "EmailHost",
                    Category = "General",
                    Group = "Alert Services",
                },
                new SystemOption
                {
                    Id = 22,
                    Name = "Email port",
                    Code = "EmailPort",
                    Category = "General",
                    Group = "Alert Services",
                    ValueType = "int",
                },
                new SystemOption
                {
                    Id = 23,
                    Name = "Email username",
                    Code = "EmailUsername",
                    Category = "General",
                    Group = "Alert Services",
                },
                new SystemOption
                {
                    Id = 24,
                    Name = "Email password",
                    Code = "EmailPassword",
                    Category = "General",
                    Group = "Alert Services",
                },
                new SystemOption
                {
                    Id = 25,
                    Name = "Log in file",
                    Code = "LogInFile",
                    Category = "General",
                    Group = "Preferences",
                    ValueType = "bool",
                    ValueBool = true,
                },
                new SystemOption
                {
                    Id = 26,
                    Name = "Api server url",
                    Code = "ApiServerUrl",
                    Category = "General",
                    Group = "Api",
                    Value = "https://platform.example",
                },
                new SystemOption
                {
                    Id = 27,
                    Name = "Api username",
                    Code = "ApiUserName",
                    Category = "General",
                    Group = "Api",
                },
                new SystemOption
                {
                    Id = 28,
                    Name = "Api password",
                    Code = "ApiPassword",
                    Category = "General",
                    Group = "Api",
                },
                new SystemOption
                {
                    Id = 29,
                    Name = "Reload script on recompile",
                    Code = "ReloadOnRecompile",
                    Category = "General",
                    Group = "Project",
                    ValueType = "bool",
                    ValueBool = true,
                },
                new SystemOption
                {
                    Id = 30,
                    Name = "Use GPU rendering",
                    Code = "UseGpuRendering",
                    Category = "General",
                    Group = "Display",
                    ValueType = "bool",
                    ValueBool = false,
                },
                new SystemOption
                {
                    Id = 31,
                    Name = "Price line color",
                    Code = "PriceLineColor",
                    Category = "General",
                    Group = "Display",
                    Value = "Yellow",
                },
                new SystemOption
                {
                    Id = 32,
                    Name = "Price line dash style",
                    Code = "PriceLineDashStyle",
                    Category = "General",
                    Group = "Display",
                    Value = "Solid",
                },
                new SystemOption
                {
                    Id = 33,
                    Name = "Price line text color",
                    Code = "PriceLineTextColor",
                    Category = "General",
                    Group = "Display",
                    Value = "White",
                },
                new SystemOption
                {
                    Id = 34,
                    Name = "Up candle outline color",
                    Code = "UpCandleOutlineColor",
                    Category = "General",
                    Group = "Display",
                    Value = "LimeGreen",
                },
                new SystemOption
                {
                    Id = 35,
                    Name = "Down candle outline color",
                    Code = "DownCandleOutlineColor",
                    Category = "General",
                    Group = "Display",
                    Value = "Red",
                },
                new SystemOption
                {
                    Id = 36,
                    Name = "Up candle wick color",
                    Code = "UpCandleWickColor",
                    Category = "General",
                    Group = "Display",
                    Value = "LimeGreen",
                },
                new SystemOption
                {
                    Id = 37,
                    Name = "Down candle wick color",
                    Code = "DownCandleWickColor",
                    Category = "General",
                    Group = "Display",
                    Value = "Red",
                },
                new SystemOption
                {
                    Id = 38,
                    Name = "Discord alerts enabled",
                    Code = "DiscordEnabled",
                    Category = "General",
                    Group = "Alert Services",
                    ValueType = "bool",
                    ValueBool = false,
                },
                new SystemOption
                {
                    Id = 39,
                    Name = "Discord webhook URL",
                    Code = "DiscordWebhookUrl",
                    Category = "General",
                    Group = "Alert Services",
                    Value = "",
                },
                new SystemOption
                {
                    Id = 40,
                    Name = "Discord bot name",
                    Code = "DiscordUsername",
                    Category = "General",
                    Group = "Alert Services",
                    Value = "GalteVan Alerts",
                },
                new SystemOption
                {
                    Id = 41,
                    Name = "Discord bot token",
                    Code = "DiscordBotToken",
                    Category = "General",
                    Group = "Alert Services",
                    Value = "",
                },
                new SystemOption
                {
                    Id = 42,
                    Name = "Discord channel ID",
                    Code = "DiscordChannelId",
                    Category = "General",
                    Group = "Alert Services",
                    Value = "",
                },
                new SystemOption
                {
                    Id = 43,
                    Name = "Price axis font size",
                    Code = "ChartPriceAxisFontSize",
                    Category = "General",
                    Group = "Display",
                    Value = "11",
                    ValueDouble = 11,
                },
                new SystemOption
                {
                    Id = 44,
                    Name = "Time axis font size",
                    Code = "ChartTimeAxisFontSize",
                    Category = "General",
                    Group = "Display",
                    Value = "10",
                    ValueDouble = 10,
                },
                new SystemOption
                {
                    Id = 45,
                    Name = "Order font size",
                    Code = "ChartOrderFontSize",
                    Category = "General",
                    Group = "Display",
                    Value = "10",
                    ValueDouble = 10,
                },
                new SystemOption
                {
                    Id = 46,
                    Name = "Auto roll futures contracts",
                    Code = "AutoRollFuturesContracts",
                    Category = "General",
                    Group = "Futures Rollover",
                    ValueType = "bool",
                    ValueBool = false,
                },
                new SystemOption
                {
                    Id = 47,
                    Name = "Rollover target",
                    Code = "FuturesRolloverTarget",
                    Category = "General",
                    Group = "Futures Rollover",
                    Value = "Current chart",
                },
                new SystemOption
                {
                    Id = 48,
                    Name = "Chart render profile",
                    Code = "ChartRenderProfile",
                    Category = "General",
                    Group = "Display",
                    Value = "Auto",
                },
            };

            // Only options whose Code is missing are added. An existing row keeps its stored
            // Value, Name, Group and Id even when its entry in the list changes, so a changed
            // default here reaches only new databases or new codes.
            foreach (var option in options)
            {
                // Any runs as a database query against saved rows. Every Code in the list is
                // different, so one pass cannot add the same Code twice.
                if (!SystemOptions.Any(existing => existing.Code == option.Code))
                {
                    SystemOptions.Add(option);
                }
            }

            // The add step never updates existing rows, so this step moves the four email option
            // rows into the Alert Services group whatever group they were saved with. The query
            // reads saved rows only, so email options added above in this pass are not returned;
            // they already carry that group from the list.
            foreach (var option in SystemOptions.Where(option =>
                option.Code == "EmailHost" ||
                option.Code == "EmailPort" ||
                option.Code == "EmailUsername" ||
                option.Code == "EmailPassword"))
            {
                option.Group = "Alert Services";
            }

            // This query also sees only saved rows. On a new database the ApiServerUrl row added
            // above is not saved yet, so the lookup returns null, and the default is stored as
            // listed and checked on the next call to Migrate.
            var apiServerUrl = SystemOptions.FirstOrDefault(option => option.Code == "ApiServerUrl");

            // The value is replaced only when TryNormalizeApiBaseUrl returns true; otherwise the
            // stored text stays as it is. The method's second output is discarded.
            if (apiServerUrl != null &&
                GalteVanPlatformEndpoints.TryNormalizeApiBaseUrl(
                    apiServerUrl.Value,
                    out var normalizedApiBaseUrl,
                    out _))
            {
                // The row is tracked, so this assignment is written by the SaveChanges call in
                // EnsureRequiredSeedData.
                apiServerUrl.Value = normalizedApiBaseUrl;
            }
        }
    }
}
