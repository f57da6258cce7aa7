/*
 * Supporting pieces for the Rithmic client: timing and session constants, small state types for
 * login attempts, P&L, depth books and order-submit snapshots, and helpers for throttled
 * diagnostic logging, SSL auth-file lookup and engine address setup. Both sync-probe loggers pass
 * their own timestamp field by reference into one lock-guarded throttle, so depth lines and P&L
 * lines are rate-limited separately. Environment sanitizing returns a disposable scope, and the
 * cleared variables only come back when that scope is disposed. The auth-file resolver walks a
 * fixed chain of locations and reports which one matched through its out parameter.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using com.omnesys.omne.om;
using com.omnesys.rapi;
using System.Threading.Tasks;
using System.Linq;
using System.IO;
using System.Diagnostics;
using GalteVan.Core.Controllers;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text.Json;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Reflection;
using GalteVan.Model;
using System.Globalization;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;


namespace GalteVan.Core.DataProviders.Rithmic
{
    public partial class RithmicClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider
    {
        /// <summary>
        /// Minimum gap between two sync-probe log lines of the same kind; ShouldLogSyncProbe
        /// compares against it.
        /// </summary>
        private static readonly TimeSpan SyncProbeLogInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan BracketOpenOrderRefreshThrottle = TimeSpan.FromMilliseconds(300);
        private static readonly TimeSpan MarketDataWatchdogInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan MarketDataStaleThreshold = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan MarketDataSubscriptionInitialGrace = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan MarketDataStaleRecoveryCooldown = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan CmeEquityIndexDailyMaintenanceStart = new(17, 0, 0);
        private static readonly TimeSpan CmeEquityIndexDailyMaintenanceEnd = new(18, 0, 0);
        private static readonly TimeSpan CmeEquityIndexAfternoonHaltStart = new(16, 15, 0);
        private static readonly TimeSpan CmeEquityIndexAfternoonHaltEnd = new(16, 30, 0);
        /// <summary>
        /// Static readonly, so ResolveEasternTimeZone runs once, when the type is first
        /// initialized, and every instance shares the result.
        /// </summary>
        private static readonly TimeZoneInfo EasternTimeZone = ResolveEasternTimeZone();
        /// <summary>
        /// Root lookup ignores case, so "es" and "ES" both match.
        /// </summary>
        private static readonly HashSet<string> CmeEquityIndexRoots = new(StringComparer.OrdinalIgnoreCase)
        {
            "ES",
            "MES",
            "NQ",
            "MNQ",
            "RTY",
            "M2K",
            "YM",
            "MYM"
        };
        private static readonly TimeSpan TerminalQuietHeartbeatThreshold = TimeSpan.FromSeconds(120);

        /// <summary>
        /// Describes one login try: the connect points and credentials for each plant, plus flags
        /// for which connections that attempt must bring up. Init-only, so an attempt cannot change
        /// once it is built.
        /// </summary>
        private sealed class RithmicLoginAttempt
        {
            public string Name { get; init; }
            public string MdConnectPoint { get; init; }
            public string TsEnvironmentKey { get; init; }
            public string TsUser { get; init; }
            public string TsPassword { get; init; }
            public string TsConnectPoint { get; init; }
            public string PnlConnectPoint { get; init; }
            public string HistoryEnvironmentKey { get; init; }
            public string HistoryUser { get; init; }
            public string HistoryPassword { get; init; }
            public string HistoryConnectPoint { get; init; }
            public bool RequireMarketData { get; init; }
            public bool RequireTs { get; init; }
            public bool RequirePnl { get; init; }
            public bool RequireHistory { get; init; }
        }

        /// <summary>
        /// Every figure is nullable so that "not reported yet" stays distinct from a reported zero.
        /// </summary>
        private sealed class RithmicAccountPnlState
        {
            public double? Realized { get; set; }
            public double? Unrealized { get; set; }
            public double? AccountBalance { get; set; }
            public double? AvailableBalance { get; set; }
            public double? StartingCapital { get; set; }
        }

        /// <summary>
        /// Three-way update marker. Used carries a new value, Cleared asks for the stored value to
        /// be wiped, and Ignored leaves it alone. The private constructor limits creation to the
        /// three factories, so Use and Clear are never both true.
        /// </summary>
        private readonly struct RithmicValueUpdate<T>
        {
            private RithmicValueUpdate(T value, bool use, bool clear)
            {
                Value = value;
                Use = use;
                Clear = clear;
            }

            public T Value { get; }
            public bool Use { get; }
            public bool Clear { get; }
            /// <summary>
            /// True only for the Ignored factory, where neither flag is set.
            /// </summary>
            public bool Ignore => !Use && !Clear;

            public static RithmicValueUpdate<T> Used(T value) => new(value, true, false);
            public static RithmicValueUpdate<T> Cleared() => new(default, false, true);
            public static RithmicValueUpdate<T> Ignored() => new(default, false, false);
        }

        /// <summary>
        /// Per-instrument depth book and subscription bookkeeping. Leases are counted separately
        /// for top-of-book and full-depth users, and LeaseCount adds them together.
        /// </summary>
        private sealed class RithmicDepthState
        {
            public int ConnectionId { get; init; }
            public string InstrumentKey { get; init; }
            public string Exchange { get; init; }
            public string Symbol { get; init; }
            public int TopOfBookLeaseCount { get; set; }
            public int FullDepthLeaseCount { get; set; }
            /// <summary>
            /// Derived sum, for example 2 top-of-book plus 1 full-depth gives 3. Live-print leases
            /// are kept outside this total.
            /// </summary>
            public int LeaseCount => TopOfBookLeaseCount + FullDepthLeaseCount;
            public int LivePrintLeaseCount { get; set; }
            public int RequestedDepth { get; set; }
            public bool IsSubscribed { get; set; }
            public bool SubscriptionInProgress { get; set; }
            public SubscriptionFlags ActiveSubscriptionFlags { get; set; }
            public bool HasSnapshot { get; set; }
            public bool FullDepthReady { get; set; }
            public bool FullDepthUnavailable { get; set; }
            public double BestBid { get; set; }
            public double BestBidSize { get; set; }
            public int BestBidOrderCount { get; set; }
            public double BestAsk { get; set; }
            public double BestAskSize { get; set; }
            public int BestAskOrderCount { get; set; }
            public double LastTradePrice { get; set; }
            public double LastTradeSize { get; set; }
            public DateTime LastTradeTime { get; set; }
            public DateTime LastTradeTimeUtc { get; set; }
            public DateTime LastMarketDataTimeUtc { get; set; }
            public MarketDepthSnapshot LastSnapshot { get; set; }

            public readonly object Sync = new();
            /// <summary>
            /// Bids use a reversed comparer, so the first key is the highest bid. With bids at
            /// 100.25 and 100.50, iteration yields 100.50 first.
            /// </summary>
            public readonly SortedDictionary<double, DepthBookLevel> Bids =
                new(Comparer<double>.Create((left, right) => right.CompareTo(left)));
            /// <summary>
            /// Asks use the default ascending order, so the first key is the lowest ask, mirroring
            /// the bid side.
            /// </summary>
            public readonly SortedDictionary<double, DepthBookLevel> Asks = new();

            public TaskCompletionSource<MarketDepthSnapshot> FirstSnapshot { get; } = CreateMarketDepthCompletionSource();
            /// <summary>
            /// Unlike FirstSnapshot, which is get-only, this source has a setter, so a fresh
            /// completion source can be put in its place.
            /// </summary>
            public TaskCompletionSource<MarketDepthSnapshot> FullDepthSnapshot { get; set; } = CreateMarketDepthCompletionSource();
        }

        private readonly record struct DepthBookLevel(double Size, int OrderCount);

        /// <summary>
        /// Immutable record of the order side and type plus the last trade, best bid and best ask,
        /// with their timestamps, captured with an order submission.
        /// </summary>
        private sealed record RithmicOrderSubmitSnapshot(
            DateTime SubmittedUtc,
            string Side,
            string OrderType,
            string Exchange,
            string Symbol,
            double LastTrade,
            double BestBid,
            double BestAsk,
            DateTime SnapshotReceivedUtc,
            DateTime LastTradeTime);

        /// <summary>
        /// Hands captured environment values back to the process when disposed.
        /// </summary>
        private sealed class RestoreEnvironmentScope : IDisposable
        {
            private readonly IReadOnlyDictionary<string, string> _captured;

            public RestoreEnvironmentScope(IReadOnlyDictionary<string, string> captured)
            {
                _captured = captured;
            }

            public void Dispose()
            {
                // Writing back a captured null removes the variable, so a name that was unset
                // before sanitizing ends up unset again.
                foreach (var entry in _captured)
                    Environment.SetEnvironmentVariable(entry.Key, entry.Value, EnvironmentVariableTarget.Process);
            }
        }

        private void LogDepthSyncProbe(RithmicDepthState state, MarketDepthSnapshot snapshot)
        {
            // The null checks short-circuit ahead of the throttle, so a call with missing data
            // does not use up the 30-second logging slot.
            if (state == null || snapshot == null || !ShouldLogSyncProbe(ref _lastDepthSyncProbeLogUtc))
                return;

            LogController.PrintDebug(string.Format(
                CultureInfo.InvariantCulture,
                "[RITHMIC-SYNC] provider_depth utc={0:O} key={1} bid={2:0.########} ask={3:0.########} last={4:0.########} size={5:0.########} tradeUtc={6:O} snapshotUtc={7:O}",
                DateTime.UtcNow,
                state.InstrumentKey,
                snapshot.BestBid,
                snapshot.BestAsk,
                snapshot.LastTradePrice,
                snapshot.LastTradeSize,
                snapshot.LastTradeTime,
                snapshot.ReceivedAt));
        }

        private void LogPnlSyncProbe(
            string accountId,
            string exchange,
            string symbol,
            bool isInstrumentPnl,
            double? realized,
            double? unrealized,
            double? accountBalance,
            double? startingCapital)
        {
            // Uses its own timestamp field rather than the depth one, so a depth line and a P&L
            // line can both appear in the same interval.
            if (!ShouldLogSyncProbe(ref _lastPnlSyncProbeLogUtc))
                return;

            LogController.PrintDebug(string.Format(
                CultureInfo.InvariantCulture,
                "[RITHMIC-SYNC] provider_pnl utc={0:O} account={1} scope={2} instrument={3}:{4} realized={5} unrealized={6} accountBalance={7} startingCapital={8}",
                DateTime.UtcNow,
                RedactAccountId(accountId),
                isInstrumentPnl ? "instrument" : "account",
                string.IsNullOrWhiteSpace(exchange) ? "-" : exchange,
                string.IsNullOrWhiteSpace(symbol) ? "-" : symbol,
                FormatSyncProbeValue(realized),
                FormatSyncProbeValue(unrealized),
                FormatSyncProbeValue(accountBalance),
                FormatSyncProbeValue(startingCapital)));
        }

        /// <summary>
        /// The field arrives by reference and is read and updated inside the lock, so two threads
        /// cannot both pass for one interval. A never-set DateTime equals MinValue, so the first
        /// call always returns true, and calls within the next 30 seconds return false.
        /// </summary>
        private bool ShouldLogSyncProbe(ref DateTime lastLogUtc)
        {
            lock (_syncProbeLogLock)
            {
                var now = DateTime.UtcNow;
                if (now - lastLogUtc < SyncProbeLogInterval)
                    return false;

                lastLogUtc = now;
                return true;
            }
        }

        private static string FormatSyncProbeValue(double? value)
        {
            // Prints up to eight decimals with trailing zeros dropped, for example 12.5 gives
            // "12.5". A missing value prints "-".
            return value.HasValue
                ? value.Value.ToString("0.########", CultureInfo.InvariantCulture)
                : "-";
        }

        private static string RedactAccountId(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                return "-";

            var trimmed = accountId.Trim();
            // IDs of four characters or fewer are fully masked so that no part of a short ID
            // shows.
            if (trimmed.Length <= 4)
                return "****";

            // Keeps the last four characters and masks the rest, for example "AB123456" becomes
            // "****3456".
            return new string('*', Math.Max(0, trimmed.Length - 4)) + trimmed[^4..];
        }

        /// <summary>
        /// Clears the listed process-level variables and returns a scope that restores them. The
        /// caller must dispose the scope, for instance with using, or the variables stay cleared
        /// for the rest of the process.
        /// </summary>
        private static IDisposable TemporarilySanitizeProcessEnvironmentForRithmicBootstrap()
        {
            var captured = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in new[]
            {
                "OPENAI_API_KEY",
                "GALTEVAN_OPENAI_API_KEY",
                "CRYPTOLENS_ACCESS_TOKEN",
                "RION_ENTITLEMENT_PUBLIC_KEY",
                "CODEX_THREAD_ID",
                "CODEX_MANAGED_PACKAGE_ROOT",
                "CODEX_MANAGED_BY_NPM",
                "CODEX_SANDBOX_NETWORK_DISABLED"
            })
            {
                // Unset variables are captured as null, so disposal deletes them rather than
                // setting an empty value.
                captured[name] = Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable(name, null, EnvironmentVariableTarget.Process);
            }

            return new RestoreEnvironmentScope(captured);
        }

        /// <summary>
        /// Returns the first existing file in this order: the certificate in the newest runtime
        /// directory, then the environment variable at process, user and machine level, then the
        /// fixed fallback paths. The out value names the source that matched.
        /// </summary>
        private static string ResolveRithmicSslAuthFilePath(out string source)
        {
            var traderProDirectory = GetLatestTraderProRuntimeDirectory();
            var traderProCertificate = string.IsNullOrWhiteSpace(traderProDirectory)
                ? null
                : Path.Combine(traderProDirectory, "RithmicCertificate.pk12");
            if (!string.IsNullOrWhiteSpace(traderProCertificate) && File.Exists(traderProCertificate))
            {
                source = "TraderPro";
                return traderProCertificate;
            }

            var envPath = Environment.GetEnvironmentVariable("MML_SSL_CLNT_AUTH_FILE", EnvironmentVariableTarget.Process);
            if (!string.IsNullOrWhiteSpace(envPath) && File.Exists(envPath))
            {
                source = "ProcessEnv";
                return envPath;
            }

            envPath = Environment.GetEnvironmentVariable("MML_SSL_CLNT_AUTH_FILE", EnvironmentVariableTarget.User);
            if (!string.IsNullOrWhiteSpace(envPath) && File.Exists(envPath))
            {
                source = "UserEnv";
                return envPath;
            }

            envPath = Environment.GetEnvironmentVariable("MML_SSL_CLNT_AUTH_FILE", EnvironmentVariableTarget.Machine);
            if (!string.IsNullOrWhiteSpace(envPath) && File.Exists(envPath))
            {
                source = "MachineEnv";
                return envPath;
            }

            var fallback = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "rithmic_ssl_cert_auth_params"),
                Path.Combine(AppContext.BaseDirectory, "Rithmic", "rithmic_ssl_cert_auth_params"),
                Path.Combine(Environment.CurrentDirectory, "rithmic_ssl_cert_auth_params"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Rithmic", "rithmic_ssl_cert_auth_params"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Rithmic", "rithmic_ssl_cert_auth_params"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Rithmic", "Bookmap", "0.0.5", "RithmicData", "Keys", "rithmic_ssl_cert_auth_params")
            }.FirstOrDefault(File.Exists);

            // FirstOrDefault gives null when no fallback file exists, so the method then returns
            // null with source "NotFound".
            source = string.IsNullOrWhiteSpace(fallback) ? "NotFound" : "Fallback";
            return fallback;
        }

        private static string GetLatestTraderProRuntimeDirectory()
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Rithmic",
                "Rithmic Trader Pro");
            if (!Directory.Exists(root))
                return null;

            // Orders subdirectories by parsed version, newest first, and breaks ties by name in
            // descending order. Names that are not versions, including single numbers like "12"
            // that Version.TryParse rejects, rank as 0.0, so "12.10.0" beats "12.4.0" and both
            // beat "beta".
            return Directory.GetDirectories(root)
                .Select(path => new
                {
                    Path = path,
                    Name = Path.GetFileName(path),
                    Parsed = Version.TryParse(Path.GetFileName(path), out var version) ? version : new Version(0, 0)
                })
                .OrderByDescending(x => x.Parsed)
                .ThenByDescending(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Path)
                .FirstOrDefault();
        }

        private void ConfigureServerAddresses(REngineParams engineParams, RithmicConnectionProfile profile)
        {
            // The admin connect point goes through reflection. The remaining addresses are plain
            // property assignments.
            TrySetAdmConnectPoint(engineParams, profile.AdmConnectPoint);
            engineParams.DmnSrvrAddr = profile.DomainServerAddress;
            engineParams.DomainName = profile.DomainName;
            engineParams.LicSrvrAddr = profile.LicenseServerAddress;
            engineParams.LocBrokAddr = profile.LocalBrokerAddress;
            engineParams.LoggerAddr = profile.LoggerAddress;
        }

        private static void TrySetAdmConnectPoint(REngineParams engineParams, string admConnectPoint)
        {
            if (string.IsNullOrWhiteSpace(admConnectPoint))
                return;

            // The property is looked up by name at run time; if REngineParams exposes no writable
            // "AdmCnnctPt", the value is skipped with no error.
            var property = engineParams.GetType().GetProperty("AdmCnnctPt");
            if (property != null && property.CanWrite)
                property.SetValue(engineParams, admConnectPoint);
        }

        private static void SetAdminConnectPointEnvironment(REngine engine, string admConnectPoint)
        {
            if (engine == null || string.IsNullOrWhiteSpace(admConnectPoint))
                return;

            try
            {
                // The value is trimmed before it is set under the default environment key.
                engine.setEnvironmentVariable(com.omnesys.rapi.Constants.DEFAULT_ENVIRONMENT_KEY, "sAdmCnnctPt", admConnectPoint.Trim());
            }
            catch (Exception ex)
            {
                // Failures are only logged, so engine setup goes on without the override.
                LogController.PrintDebug("[RITHMIC] Admin connection environment override skipped: " + ex.Message);
            }
        }

        public void ResetSearchState()
        {
            // Does nothing until callbacks exist.
            if (_callbacks == null)
                return;

            // Clears the reference data, the completion flag and the last response code together,
            // so a new search cannot read results from the one before it.
            _callbacks.InstrumentRefData.Clear();
            _callbacks.SearchComplete = false;
            _callbacks.LastInstrumentSearchRpCode = 0;
            LogController.PrintDebug("[RITHMIC-DEBUG] Search state reset");
        }
    }
}
