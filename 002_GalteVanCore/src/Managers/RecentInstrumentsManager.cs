/*
 * Keeps a most-recent-first list of at most 10 instruments, saved as indented JSON under the local
 * application data folder. The singleton reads the file once on first access, and every add or
 * clear rewrites the whole file. An add first removes older entries on the same connection and
 * exchange that match by provider identity, or by symbol when no identity is given, and then
 * inserts at the front. Errors while loading, adding or saving are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalteVan.Core.Controllers;
using GalteVan.Model.Model;
using Newtonsoft.Json;
using Exchange = GalteVan.Model.Model.Instrument;

namespace GalteVan.Core.Managers
{
    public class RecentInstrumentsManager
    {
        private static RecentInstrumentsManager _instance;
        private readonly string _filePath;
        /// <summary>
        /// Index 0 is the most recently added entry. It is never null after construction, because
        /// every path in LoadRecentInstruments assigns it.
        /// </summary>
        private List<RecentInstrument> _recentInstruments;
        private const int MaxRecentInstruments = 10;

        private RecentInstrumentsManager()
        {
            var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _filePath = Path.Combine(baseDir, "GalteVan", "RecentInstruments.json");
            
            var directory = Path.GetDirectoryName(_filePath);
            // Does nothing if the folder already exists, and gives later saves a target folder. It
            // sits outside any try block, so a failure here escapes the constructor and Instance.
            Directory.CreateDirectory(directory);
            
            LoadRecentInstruments();
        }

        public static RecentInstrumentsManager Instance
        {
            get
            {
                return _instance ?? (_instance = new RecentInstrumentsManager());
            }
        }

        public List<RecentInstrument> GetRecentInstruments()
        {
            // Returns a copy, so callers can't reorder or trim the stored list, but the
            // RecentInstrument objects are shared.
            return _recentInstruments.ToList();
        }

        public void AddRecentInstrument(string symbol, string exchange, int connectionId)
        {
            AddRecentInstrument(symbol, exchange, connectionId, null, null);
        }

        public void AddRecentInstrument(Instrument instrument)
        {
            if (instrument == null)
                return;

            AddRecentInstrument(
                instrument.Symbol,
                instrument.Exchanges,
                instrument.ConnectionId,
                instrument.LocalSymbol,
                instrument.DpId);
        }

        public void AddRecentInstrument(string symbol, string exchange, int connectionId, string localSymbol, string dpId)
        {
            try
            {
                // A non-blank localSymbol or dpId switches matching from symbol to identity.
                // Example: adding with dpId "X" removes a same-connection, same-exchange entry
                // whose DpId or LocalSymbol is "X", even if its Symbol differs. An entry with the
                // same Symbol but a different identity stays.
                var hasProviderIdentity = !string.IsNullOrWhiteSpace(localSymbol) ||
                    !string.IsNullOrWhiteSpace(dpId);

                // Remove existing entry for this symbol or equivalent provider identity if it exists
                _recentInstruments.RemoveAll(x =>
                    x.ConnectionId == connectionId &&
                    string.Equals(x.Exchange, exchange, StringComparison.OrdinalIgnoreCase) &&
                    (hasProviderIdentity
                        ? RecentProviderIdentityMatches(x, localSymbol, dpId)
                        : string.Equals(x.Symbol, symbol, StringComparison.OrdinalIgnoreCase)));

                // Add new entry at the beginning
                _recentInstruments.Insert(0, new RecentInstrument
                {
                    Symbol = symbol,
                    Exchange = exchange,
                    ConnectionId = connectionId,
                    LocalSymbol = localSymbol,
                    DpId = dpId,
                    LastUsed = DateTime.Now
                });

                // Keep only the most recent instruments
                if (_recentInstruments.Count > MaxRecentInstruments)
                {
                    // Each call adds only one entry, so this usually drops just the oldest one. A
                    // loaded file longer than 10 entries is also cut to 10 on the next add.
                    _recentInstruments = _recentInstruments.Take(MaxRecentInstruments).ToList();
                }

                // If saving fails, SaveRecentInstruments logs it and the in-memory list keeps the
                // change.
                SaveRecentInstruments();
                LogController.Print($"[RECENT] Added {symbol} to recent instruments", true);
            }
            catch (Exception ex)
            {
                LogController.Print($"[RECENT] Error adding recent instrument: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Compares each given id against both stored fields, DpId and LocalSymbol, ignoring case,
        /// so an identity recorded in either field is found. Blank arguments never match.
        /// </summary>
        private static bool RecentProviderIdentityMatches(RecentInstrument recent, string localSymbol, string dpId)
        {
            if (recent == null)
                return false;

            if (!string.IsNullOrWhiteSpace(dpId) &&
                (string.Equals(recent.DpId, dpId, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(recent.LocalSymbol, dpId, StringComparison.OrdinalIgnoreCase)))
                return true;

            return !string.IsNullOrWhiteSpace(localSymbol) &&
                (string.Equals(recent.LocalSymbol, localSymbol, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(recent.DpId, localSymbol, StringComparison.OrdinalIgnoreCase));
        }

        private void LoadRecentInstruments()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    var json = File.ReadAllText(_filePath);
                    // A file holding the JSON literal null deserializes to null, hence the
                    // fallback to an empty list.
                    _recentInstruments = JsonConvert.DeserializeObject<List<RecentInstrument>>(json) ?? new List<RecentInstrument>();
                    LogController.Print($"[RECENT] Loaded {_recentInstruments.Count} recent instruments", true);
                }
                else
                {
                    _recentInstruments = new List<RecentInstrument>();
                    LogController.Print("[RECENT] No recent instruments file found, starting fresh", true);
                }
            }
            catch (Exception ex)
            {
                LogController.Print($"[RECENT] Error loading recent instruments: {ex.Message}", true);
                // An unreadable or corrupt file leaves an empty list, and the next save overwrites
                // the file.
                _recentInstruments = new List<RecentInstrument>();
            }
        }

        private void SaveRecentInstruments()
        {
            try
            {
                var json = JsonConvert.SerializeObject(_recentInstruments, Formatting.Indented);
                File.WriteAllText(_filePath, json);
                LogController.Print($"[RECENT] Saved recent instruments", true);
            }
            catch (Exception ex)
            {
                LogController.Print($"[RECENT] Error saving recent instruments: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Also writes the empty list to disk, so the cleared state survives a restart.
        /// </summary>
        public void ClearRecentInstruments()
        {
            _recentInstruments.Clear();
            SaveRecentInstruments();
            LogController.Print("[RECENT] Cleared all recent instruments", true);
        }
    }

    /// <summary>
    /// Shape of each saved entry. Property names become the JSON keys, and LastUsed holds local
    /// time from DateTime.Now.
    /// </summary>
    public class RecentInstrument
    {
        public string Symbol { get; set; }
        public string Exchange { get; set; }
        public string LocalSymbol { get; set; }
        public string DpId { get; set; }
        public int ConnectionId { get; set; }
        public DateTime LastUsed { get; set; }
    }
}
