using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Core.TradeCopier;

/// <summary>
/// Running counts of one copier: follower copies that succeeded or failed, per instrument, and
/// source orders skipped before any follower was tried. The most recent failures are kept as
/// errors, newest last.
/// </summary>
public class TradeCopierStatistics
{
    private const int MaxRecentErrors = 100;
    private readonly object _gate = new object();
    private readonly Dictionary<string, InstrumentStatistics> _instruments =
        new Dictionary<string, InstrumentStatistics>(StringComparer.OrdinalIgnoreCase);
    private readonly List<TradeCopyError> _recentErrors = new List<TradeCopyError>();

    public int SuccessfulCopies { get; private set; }

    public int FailedCopies { get; private set; }

    public int SkippedCopies { get; private set; }

    public string LastSkipReason { get; private set; }

    public void RecordSkippedCopy(string reason)
    {
        lock (_gate)
        {
            SkippedCopies++;
            LastSkipReason = reason;
        }
    }

    public void RecordSuccessfulCopy(string accountName, string instrumentName, double quantity, double latencyMs)
    {
        lock (_gate)
        {
            SuccessfulCopies++;
            GetInstrument(instrumentName).RecordSuccess(quantity);
        }
    }

    public void RecordFailedCopy(string accountName, string instrumentName, string errorMessage, double latencyMs)
    {
        lock (_gate)
        {
            FailedCopies++;
            GetInstrument(instrumentName).RecordFailure();
            _recentErrors.Add(new TradeCopyError
            {
                Timestamp = DateTime.Now,
                AccountName = accountName,
                InstrumentName = instrumentName,
                ErrorMessage = errorMessage
            });
            // Only the newest errors are kept, so a follower failing for hours does not grow the
            // list without bound.
            if (_recentErrors.Count > MaxRecentErrors)
                _recentErrors.RemoveAt(0);
        }
    }

    public IReadOnlyList<TradeCopyError> GetRecentErrors()
    {
        lock (_gate)
        {
            return _recentErrors.ToList();
        }
    }

    /// <summary>
    /// Copies without an instrument name are counted under "Unknown".
    /// </summary>
    private InstrumentStatistics GetInstrument(string instrumentName)
    {
        var key = string.IsNullOrWhiteSpace(instrumentName) ? "Unknown" : instrumentName;
        if (!_instruments.TryGetValue(key, out var statistics))
        {
            statistics = new InstrumentStatistics(key);
            _instruments.Add(key, statistics);
        }

        return statistics;
    }
}
