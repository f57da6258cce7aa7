using System;
using System.Collections.Generic;
using Path = System.IO.Path;
using GalteVan.Core.Controllers;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVan.Core.TradeCopier;

    /// <summary>
    /// Represents a trade copier configuration
    /// </summary>
    public class TradeCopierConfiguration
    {
        /// <summary>
        /// Unique identifier for this configuration
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Friendly name for this copier setup
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Whether this copier is currently enabled
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Master account name (where signals originate)
        /// </summary>
        public string MasterAccountName { get; set; }

        /// <summary>
        /// List of follower account names
        /// </summary>
        public List<string> FollowerAccountNames { get; set; }

        /// <summary>
        /// Device-local selection state for targets temporarily removed from the
        /// enabled fan-out. This deliberately does not delete the configured follower.
        /// </summary>
        public List<string> PausedFollowerAccountNames { get; set; }

        /// <summary>
        /// Specifies where the trade copying should happen (Execution, ChangeChart, or None).
        /// </summary>
        public CopyMode Mode { get; set; }

        /// <summary>
        /// Copy all instruments or only specific ones
        /// </summary>
        public bool CopyAllInstruments { get; set; }

        /// <summary>
        /// Whitelist of instrument full names to copy (if CopyAllInstruments is false)
        /// </summary>
        public List<string> InstrumentWhitelist { get; set; } = new();

        /// <summary>
        /// Blacklist of instrument full names to never copy
        /// </summary>
        public List<string> InstrumentBlacklist { get; set; } = new();

        /// <summary>
        /// Default copy mode: ExactQuantity, DollarRisk, etc.
        /// </summary>
        public string DefaultCopyMode { get; set; } = "ExactQuantity";

        /// <summary>
        /// Explicit instrument symbol mappings between master and follower accounts.
        /// Example MASTERSYMBOL -> FOLLOWERSYMBOL.
        /// </summary>
        public List<InstrumentSymbolMapping> InstrumentSymbolMappings { get; set; } = new();

        /// <summary>
        /// Quantity multiplier (e.g., 0.5 to copy half the size)
        /// </summary>
        public bool UseQuantityMultiplier { get; set; }

        /// <summary>
        /// Quantity multiplier value (if UseQuantityMultiplier is true)
        /// </summary>
        public double QuantityMultiplier { get; set; } = 1.0;

        /// <summary>
        /// Maximum quantity per order sent to follower accounts.
        /// Set to 0 to disable the cap, which is required for exposures larger than
        /// a realized perpetual position (for example a short continuously averaging
        /// into a greater long).
        /// </summary>
        public int MaxQuantityPerOrder { get; set; } = 1000;

        /// <summary>
        /// Minimum quantity per order
        /// </summary>
        public int MinQuantityPerOrder { get; set; } = 1;

        /// <summary>
        /// Use account balance and margin to calculate position size
        /// </summary>
        public bool UseAccountBasedSizing { get; set; }

        /// <summary>
        /// Maximum risk percentage per account (based on account size/margin)
        /// </summary>
        public double MaxRiskPercentPerAccount { get; set; } = 2.0;

        /// <summary>
        /// Disable trading if daily loss exceeds X%
        /// </summary>
        public bool LimitDailyLoss { get; set; }

        /// <summary>
        /// Maximum daily loss percent per follower before going flat/no new trades.
        /// </summary>
        public double MaxDailyLossPercent { get; set; } = 5.0;

        /// <summary>
        /// Maximum daily loss amount per follower before going flat/no new trades.
        /// </summary>
        public double MaxDailyLossAmount { get; set; } = 1000.0;

        /// <summary>
        /// Follower-side guard before new execution entries. Protective child orders are still allowed.
        /// </summary>
        public bool EnableFollowerGuard { get; set; }

        /// <summary>
        /// Copy only market orders, skip limit/stop/other order types.
        /// Provider-netted execution events are discovered by the UI after broker confirmation,
        /// so they remain eligible even though the final source action is usually a market order.
        /// </summary>
        public bool MarketOrdersOnly { get; set; }

        /// <summary>
        /// Copy market orders.
        /// </summary>
        public bool CopyMarketOrders { get; set; } = true;

        /// <summary>
        /// Copy limit orders.
        /// </summary>
        public bool CopyLimitOrders { get; set; } = true;

        /// <summary>
        /// Copy stop orders.
        /// </summary>
        public bool CopyStopOrders { get; set; } = true;

        /// <summary>
        /// Copy stop-limit orders.
        /// </summary>
        public bool CopyStopLimitOrders { get; set; } = true;

        /// <summary>
        /// Copy ATM strategy fills from the source account.
        /// </summary>
        public bool CopyAtmStrategies { get; set; }

        /// <summary>
        /// Sync existing master positions when copier starts
        /// </summary>
        public bool SyncPositionsOnStart { get; set; }

        /// <summary>
        /// Repair same-side follower position drift after startup with targeted close/open operations.
        /// Opposite/reversed positions remain report-only so the master stays the directional source of truth.
        /// </summary>
        public bool AutoRepairFollowerPositions { get; set; }

        /// <summary>
        /// Reverse the order direction when copying (short when master goes long, long when master goes short).
        /// Exits (stops/targets) are still copied normally.
        /// </summary>
        public bool ReverseOrders { get; set; }

        /// <summary>
        /// Maximum allowed slippage in ticks before canceling an order
        /// </summary>
        public int MaxSlippageTicks { get; set; } = 5;

        /// <summary>
        /// Timeout for waiting on follower order acknowledgment
        /// </summary>
        public TimeSpan OrderTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Number of retries for failed copy operations
        /// </summary>
        public int MaxRetries { get; set; } = 3;

        /// <summary>
        /// Enable logging of all copied orders
        /// </summary>
        public bool EnableLogging { get; set; } = true;

        /// <summary>
        /// Enable detailed logging (includes all doubled events and diagnostics)
        /// </summary>
        public bool EnableDetailedLogging { get; set; }

        /// <summary>
        /// Log successful orders
        /// </summary>
        public bool LogSuccessfulOrders { get; set; } = true;

        /// <summary>
        /// Log failed orders
        /// </summary>
        public bool LogFailedOrders { get; set; } = true;

        /// <summary>
        /// Enable email alerts on failures
        /// </summary>
        public bool EnableEmailAlerts { get; set; }

        /// <summary>
        /// Email address for alerts
        /// </summary>
        public string AlertEmail { get; set; } = string.Empty;

        /// <summary>
        /// When this configuration was created
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// When this configuration was last modified
        /// </summary>
        public DateTime LastModifiedAt { get; set; }

        /// <summary>
        /// New configurations start disabled, copy every instrument at exact quantity, and have no
        /// followers.
        /// </summary>
        public TradeCopierConfiguration()
        {
            Id = Guid.NewGuid();
            Name = "Trade Copier";
            IsEnabled = false;
            FollowerAccountNames = new List<string>();
            PausedFollowerAccountNames = new List<string>();
            InstrumentWhitelist = new List<string>();
            InstrumentBlacklist = new List<string>();
            InstrumentSymbolMappings = new List<InstrumentSymbolMapping>();
            Mode = CopyMode.Execution;
            CopyAllInstruments = true;
            DefaultCopyMode = "ExactQuantity";
            UseQuantityMultiplier = false;
            QuantityMultiplier = 1.0;
            MaxQuantityPerOrder = 1000;
            MinQuantityPerOrder = 1;
            UseAccountBasedSizing = false;
            MaxRiskPercentPerAccount = 2.0;
            LimitDailyLoss = false;
            MaxDailyLossPercent = 5.0;
            MaxDailyLossAmount = 1000.0;
            EnableFollowerGuard = false;
            MarketOrdersOnly = false;
            CopyMarketOrders = true;
            CopyLimitOrders = true;
            CopyStopOrders = true;
            CopyStopLimitOrders = true;
            CopyAtmStrategies = false;
            SyncPositionsOnStart = false;
            AutoRepairFollowerPositions = false;
            ReverseOrders = false;
            MaxSlippageTicks = 5;
            OrderTimeout = TimeSpan.FromSeconds(30);
            MaxRetries = 3;
            EnableLogging = true;
            EnableDetailedLogging = false;
            LogSuccessfulOrders = true;
            LogFailedOrders = true;
            EnableEmailAlerts = false;
            AlertEmail = string.Empty;
            CreatedAt = DateTime.Now;
            LastModifiedAt = DateTime.Now;
        }

        /// <summary>
        /// Creates a copy of this configuration with a new ID
        /// </summary>
        public TradeCopierConfiguration Clone()
        {
            // Lists and mappings are copied so that editing the clone leaves this instance
            // untouched; the clone gets a new Id and timestamps and always starts disabled.
            return new TradeCopierConfiguration
            {
                Id = Guid.NewGuid(),
                Name = Name + " (Copy)",
                IsEnabled = false,
                MasterAccountName = MasterAccountName,
                FollowerAccountNames = new List<string>(FollowerAccountNames),
                PausedFollowerAccountNames = new List<string>(PausedFollowerAccountNames),
                Mode = Mode,
                CopyAllInstruments = CopyAllInstruments,
                InstrumentWhitelist = new List<string>(InstrumentWhitelist),
                InstrumentBlacklist = new List<string>(InstrumentBlacklist),
                InstrumentSymbolMappings = InstrumentSymbolMappings.Select(m => m.Clone()).ToList(),
                DefaultCopyMode = DefaultCopyMode,
                UseQuantityMultiplier = UseQuantityMultiplier,
                QuantityMultiplier = QuantityMultiplier,
                MaxQuantityPerOrder = MaxQuantityPerOrder,
                MinQuantityPerOrder = MinQuantityPerOrder,
                UseAccountBasedSizing = UseAccountBasedSizing,
                MaxRiskPercentPerAccount = MaxRiskPercentPerAccount,
                LimitDailyLoss = LimitDailyLoss,
                MaxDailyLossPercent = MaxDailyLossPercent,
                MaxDailyLossAmount = MaxDailyLossAmount,
                EnableFollowerGuard = EnableFollowerGuard,
                MarketOrdersOnly = MarketOrdersOnly,
                CopyMarketOrders = CopyMarketOrders,
                CopyLimitOrders = CopyLimitOrders,
                CopyStopOrders = CopyStopOrders,
                CopyStopLimitOrders = CopyStopLimitOrders,
                CopyAtmStrategies = CopyAtmStrategies,
                SyncPositionsOnStart = SyncPositionsOnStart,
                AutoRepairFollowerPositions = AutoRepairFollowerPositions,
                ReverseOrders = ReverseOrders,
                MaxSlippageTicks = MaxSlippageTicks,
                OrderTimeout = OrderTimeout,
                MaxRetries = MaxRetries,
                EnableLogging = EnableLogging,
                EnableDetailedLogging = EnableDetailedLogging,
                LogSuccessfulOrders = LogSuccessfulOrders,
                LogFailedOrders = LogFailedOrders,
                EnableEmailAlerts = EnableEmailAlerts,
                AlertEmail = AlertEmail,
                CreatedAt = DateTime.Now,
                LastModifiedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Checks if an instrument should be copied based on this configuration
        /// </summary>
        public bool IsInstrumentAllowed(string instrumentName)
        {
            // When CopyAllInstruments is false only whitelisted instruments are copied, so an
            // empty whitelist copies nothing.
            if (!CopyAllInstruments && InstrumentWhitelist.Count == 0)
                return false;

            // Check blacklist first
            if (InstrumentBlacklist.Any(b => instrumentName.Contains(b, StringComparison.OrdinalIgnoreCase)))
                return false;

            // If whitelist is not empty, instrument must be in whitelist
            if (InstrumentWhitelist.Count > 0)
            {
                // A non-empty whitelist restricts copying to names containing one of its entries;
                // an empty whitelist allows everything not blacklisted.
                return InstrumentWhitelist.Any(w => instrumentName.Contains(w, StringComparison.OrdinalIgnoreCase));
            }

            return true;
        }

        /// <summary>
        /// Resolves the follower symbol for a master symbol based on explicit mappings.
        /// Returns null if no mapping is configured.
        /// </summary>
        public string? ResolveFollowerSymbol(string followerAccountName, string masterSymbol)
            => ResolveFollowerSymbol(null, followerAccountName, masterSymbol);

        /// <summary>
        /// Overload that adds the follower connection; the source connection is passed as null,
        /// which lets a mapping match any source.
        /// </summary>
        public string? ResolveFollowerSymbol(string? followerConnectionName, string followerAccountName, string masterSymbol)
            => ResolveFollowerSymbol(null, followerConnectionName, followerAccountName, masterSymbol);

        /// <summary>
        /// Lookup runs in priority order: a mapping for the target connection, then one for the
        /// follower account, then a global mapping with no account. The first match at each level
        /// wins, and a match with a blank FollowerSymbol falls through to the next level.
        /// </summary>
        public string? ResolveFollowerSymbol(
            string? sourceConnectionName,
            string? followerConnectionName,
            string followerAccountName,
            string masterSymbol)
        {
            if (InstrumentSymbolMappings == null || string.IsNullOrWhiteSpace(masterSymbol))
                return null;

            // A blank sourceConnectionName, or a mapping without a source connection, matches any
            // source.
            var targetSpecific = InstrumentSymbolMappings.FirstOrDefault(m =>
                m != null &&
                string.Equals(m.MasterSymbol, masterSymbol, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(m.TargetConnectionName) &&
                string.Equals(m.TargetConnectionName, followerConnectionName, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(m.SourceConnectionName) ||
                    string.IsNullOrWhiteSpace(sourceConnectionName) ||
                    string.Equals(m.SourceConnectionName, sourceConnectionName, StringComparison.OrdinalIgnoreCase)));

            if (targetSpecific != null && !string.IsNullOrWhiteSpace(targetSpecific.FollowerSymbol))
                return targetSpecific.FollowerSymbol;

            var accountSpecific = InstrumentSymbolMappings.FirstOrDefault(m =>
                m != null &&
                string.Equals(m.MasterSymbol, masterSymbol, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(m.FollowerAccountName) &&
                string.Equals(m.FollowerAccountName, followerAccountName, StringComparison.OrdinalIgnoreCase));

            if (accountSpecific != null && !string.IsNullOrWhiteSpace(accountSpecific.FollowerSymbol))
                return accountSpecific.FollowerSymbol;

            // A global mapping needs a blank FollowerAccountName; one with a TargetConnectionName
            // applies here only when the follower connection is unknown.
            var global = InstrumentSymbolMappings.FirstOrDefault(m =>
                m != null &&
                string.Equals(m.MasterSymbol, masterSymbol, StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrWhiteSpace(m.FollowerAccountName) &&
                (string.IsNullOrWhiteSpace(m.TargetConnectionName) || string.IsNullOrWhiteSpace(followerConnectionName)));

            if (!string.IsNullOrWhiteSpace(global?.FollowerSymbol))
                return global!.FollowerSymbol;

            return null;
        }
    }

    /// <summary>
    /// Explicit symbol mapping between master and follower accounts.
    /// </summary>
    public class InstrumentSymbolMapping
    {
        public string MasterSymbol { get; set; }
        public string? SourceConnectionName { get; set; }
        public string? TargetConnectionName { get; set; }
        public string? FollowerAccountName { get; set; }
        public string FollowerSymbol { get; set; }

        public InstrumentSymbolMapping Clone()
        {
            return new InstrumentSymbolMapping
            {
                MasterSymbol = MasterSymbol,
                SourceConnectionName = SourceConnectionName,
                TargetConnectionName = TargetConnectionName,
                FollowerAccountName = FollowerAccountName,
                FollowerSymbol = FollowerSymbol
            };
        }
    }

    /// <summary>
    /// Manager for trade copier configurations
    /// </summary>
    public class TradeCopierConfigurationManager
    {
        private static TradeCopierConfigurationManager _instance;
        private static readonly object _lock = new();
        private readonly string _configDirectory;
        private readonly string _defaultConfigPath;
        private readonly JsonSerializerOptions _jsonOptions;
        private List<TradeCopierConfiguration> _configurations;
        private bool _loadFailed;

        /// <summary>
        /// Gets the singleton instance
        /// </summary>
        public static TradeCopierConfigurationManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // Double-checked creation; the constructor runs under the lock and reads
                        // the file once.
                        _instance ??= new TradeCopierConfigurationManager();
                    }
                }
                return _instance;
            }
        }

        private TradeCopierConfigurationManager()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _configDirectory = Path.Combine(appData, "GalteVan", "TradeCopier");
            _defaultConfigPath = Path.Combine(_configDirectory, "configurations.json");

            if (!Directory.Exists(_configDirectory))
                Directory.CreateDirectory(_configDirectory);

            // Names are camelCase and enums are stored as names, so renaming an enum member or a
            // property breaks reading existing files.
            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                Converters = { new JsonStringEnumConverter() }
            };

            _configurations = new List<TradeCopierConfiguration>();
            LoadConfigurations();
        }

        /// <summary>
        /// Loads all configurations from disk
        /// </summary>
        public void LoadConfigurations()
        {
            // A missing, unreadable or corrupt file results in an empty list, and the failure is
            // only logged. Saving after a failed load backs the file up before overwriting it with
            // what remains.
            try
            {
                _loadFailed = false;
                if (!File.Exists(_defaultConfigPath))
                {
                    LogController.Print("No Trade Copier configuration file found, starting with empty configuration list", true);
                    _configurations = new List<TradeCopierConfiguration>();
                    return;
                }

                var json = File.ReadAllText(_defaultConfigPath);
                var configs = JsonSerializer.Deserialize<List<TradeCopierConfiguration>>(json, _jsonOptions);

                _configurations = configs ?? new List<TradeCopierConfiguration>();
                LogController.Print($"Loaded {_configurations.Count} Trade Copier configuration(s)", true);
            }
            catch (Exception ex)
            {
                LogController.Print("Failed to load Trade Copier configurations: " + ex.Message, true);
                LogController.Print(ex.ToString(), true);
                _configurations = new List<TradeCopierConfiguration>();
                _loadFailed = true;
            }
        }

        /// <summary>
        /// Saves all configurations to disk
        /// </summary>
        public void SaveConfigurations()
        {
            // Unlike loading, save failures are rethrown, so the caller learns that the changes
            // were not persisted.
            try
            {
                // The file that failed to load still holds the configurations the list lacks; as
                // a restore does, it is backed up before being overwritten, and a failed backup
                // stops the save.
                if (_loadFailed && File.Exists(_defaultConfigPath))
                    CreateBackup();
                var json = JsonSerializer.Serialize(_configurations, _jsonOptions);
                File.WriteAllText(_defaultConfigPath, json);
                _loadFailed = false;
                LogController.Print($"Saved {_configurations.Count} Trade Copier configuration(s)", true);
            }
            catch (Exception ex)
            {
                LogController.Print("Failed to save Trade Copier configurations: " + ex.Message, true);
                LogController.Print(ex.ToString(), true);
                throw;
            }
        }

        /// <summary>
        /// Saves a single configuration by merging it into the current list
        /// </summary>
        public void SaveConfiguration(TradeCopierConfiguration config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            // The caller's instance is stored by reference, not copied, so later edits to it
            // change the cached entry.
            config.LastModifiedAt = DateTime.Now;

            var existing = _configurations.FirstOrDefault(c => c.Id == config.Id);
            if (existing != null)
            {
                var index = _configurations.IndexOf(existing);
                _configurations[index] = config;
            }
            else
            {
                _configurations.Add(config);
            }

            SaveConfigurations();
        }

        /// <summary>
        /// Loads a specific configuration by ID
        /// </summary>
        public TradeCopierConfiguration? LoadConfiguration(Guid id)
        {
            return _configurations.FirstOrDefault(c => c.Id == id);
        }

        /// <summary>
        /// Loads a specific configuration by name
        /// </summary>
        public TradeCopierConfiguration? LoadConfiguration(string name)
        {
            // Returns the first case-insensitive match when names repeat. A configuration with a
            // null Name would throw here.
            return _configurations.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Deletes a configuration
        /// </summary>
        public void DeleteConfiguration(Guid id)
        {
            var config = _configurations.FirstOrDefault(c => c.Id == id);
            if (config != null)
            {
                _configurations.Remove(config);
                SaveConfigurations();
                LogController.Print($"Deleted Trade Copier configuration: {config.Name}", true);
            }
        }

        /// <summary>
        /// Gets all configurations
        /// </summary>
        public List<TradeCopierConfiguration> GetAllConfigurations()
        {
            // Returns a shallow copy: adding or removing items does not affect the store, but the
            // configuration objects are shared.
            return new List<TradeCopierConfiguration>(_configurations);
        }

        /// <summary>
        /// Exports a configuration to a file
        /// </summary>
        public void ExportConfiguration(TradeCopierConfiguration config, string filePath)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            try
            {
                var json = JsonSerializer.Serialize(config, _jsonOptions);
                File.WriteAllText(filePath, json);
                LogController.Print($"Exported Trade Copier configuration '{config.Name}' to {filePath}", true);
            }
            catch (Exception ex)
            {
                LogController.Print("Failed to export Trade Copier configuration: " + ex.Message, true);
                LogController.Print(ex.ToString(), true);
                throw;
            }
        }

        /// <summary>
        /// Imports a configuration from a file
        /// </summary>
        public TradeCopierConfiguration? ImportConfiguration(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Configuration file not found", filePath);

            try
            {
                var json = File.ReadAllText(filePath);
                var config = JsonSerializer.Deserialize<TradeCopierConfiguration>(json, _jsonOptions);

                if (config == null)
                    throw new InvalidOperationException("Failed to deserialize configuration");

                // Assign a new ID so it doesn't conflict
                config.Id = Guid.NewGuid();
                config.CreatedAt = DateTime.Now;
                config.LastModifiedAt = DateTime.Now;
                config.IsEnabled = false; // Always start disabled

                _configurations.Add(config);
                SaveConfigurations();
                LogController.Print($"Imported Trade Copier configuration '{config.Name}' from {filePath}", true);
                return config;
            }
            catch (Exception ex)
            {
                LogController.Print("Failed to import Trade Copier configuration: " + ex.Message, true);
                LogController.Print(ex.ToString(), true);
                throw;
            }
        }

        /// <summary>
        /// Creates a backup of all configurations
        /// </summary>
        public string CreateBackup()
        {
            try
            {
                // Backup names sort by time, which GetBackupFiles relies on for newest-first
                // order. Two backups within the same second overwrite each other.
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var backupPath = Path.Combine(_configDirectory, $"backup_{timestamp}.json");

                // Throws if the configuration file has never been saved.
                File.Copy(_defaultConfigPath, backupPath, overwrite: true);
                LogController.Print($"Created Trade Copier configuration backup: {backupPath}", true);
                return backupPath;
            }
            catch (Exception ex)
            {
                LogController.Print("Failed to create Trade Copier backup: " + ex.Message, true);
                LogController.Print(ex.ToString(), true);
                throw;
            }
        }

        /// <summary>
        /// Restores configurations from a backup file
        /// </summary>
        public void RestoreFromBackup(string backupPath)
        {
            if (string.IsNullOrEmpty(backupPath))
                throw new ArgumentNullException(nameof(backupPath));
            if (!File.Exists(backupPath))
                throw new FileNotFoundException("Backup file not found", backupPath);

            try
            {
                // The current file is backed up before being overwritten, so a restore can itself
                // be undone; a failure here stops the restore.
                CreateBackup(); // Create backup before restoring
                File.Copy(backupPath, _defaultConfigPath, overwrite: true);
                LoadConfigurations();
                LogController.Print($"Restored Trade Copier configurations from backup: {backupPath}", true);
            }
            catch (Exception ex)
            {
                LogController.Print("Failed to restore Trade Copier backup: " + ex.Message, true);
                LogController.Print(ex.ToString(), true);
                throw;
            }
        }

        /// <summary>
        /// Gets all available backup files
        /// </summary>
        public string[] GetBackupFiles()
        {
            try
            {
                // Ordinal descending order on the timestamped names puts the newest backup first.
                return Directory.GetFiles(_configDirectory, "backup_*.json")
                    .OrderByDescending(f => f)
                    .ToArray();
            }
            catch (Exception ex)
            {
                LogController.Print("Failed to get Trade Copier backup files: " + ex.Message, true);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Validates a configuration
        /// </summary>
        public (bool IsValid, string ErrorMessage) ValidateConfiguration(TradeCopierConfiguration config)
        {
            if (config == null)
                return (false, "Configuration is null");

            if (string.IsNullOrWhiteSpace(config.Name))
                return (false, "Configuration name is required");

            if (string.IsNullOrWhiteSpace(config.MasterAccountName))
                return (false, "Master account is required");

            if (config.FollowerAccountNames == null || config.FollowerAccountNames.Count == 0)
                return (false, "At least one follower account is required");

            // Exact, case-sensitive comparison, so a differently cased master name listed as a
            // follower passes this check.
            if (config.FollowerAccountNames.Contains(config.MasterAccountName))
                return (false, "Master account cannot be a follower account");

            if (config.QuantityMultiplier <= 0)
                return (false, "Quantity multiplier must be greater than 0");

            // MaxQuantityPerOrder 0 means no cap, so it skips this check.
            if (config.MaxQuantityPerOrder > 0 && config.MaxQuantityPerOrder < config.MinQuantityPerOrder)
                return (false, "Max quantity must be greater than or equal to min quantity");

            if (config.MaxRetries < 0)
                return (false, "Max retries cannot be negative");

            if (config.OrderTimeout <= TimeSpan.Zero)
                return (false, "Order timeout must be greater than zero");

            return (true, string.Empty);
        }

        /// <summary>
        /// Gets the configuration directory
        /// </summary>
        public string GetConfigurationDirectory()
        {
            return _configDirectory;
        }
    }
