/*
 * Collects application log text into three stores: a newest-first on-screen list, an optional
 * timestamped text file, and a bounded debug queue with its own file. Print chooses the store:
 * non-error [CHART] and [WORKSPACE] lines go to PrintDebug, and everything else goes to the list
 * (unless it is diagnostic-only) and to the file when LogInFile is set. Inserts into the list are
 * handed to the WPF dispatcher when made off its thread, and each store is guarded by its own
 * lock. A write failure switches that output off for the rest of the process instead of throwing.
 * The copy commands format entries for the clipboard and report the outcome through Print.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Data;
using GalteVan.Core.Annotations;
using GalteVan.Core.Classes;
using GalteVan.Core.Helpers;

namespace GalteVan.Core.Controllers;

public class LogController : INotifyPropertyChanged
{
    /// <summary>
    /// Upper bound for LogList; after each insert, entries are removed from the end (the oldest)
    /// until the count is back under this cap.
    /// </summary>
    private const int MaxInMemoryLogMessages = 5000;
    /// <summary>
    /// Upper bound for the debug queue; once it holds this many lines, each new line dequeues the
    /// oldest one.
    /// </summary>
    private const int MaxInMemoryDebugLines = 20000;
    private static LogController _mInstance;

    /// <summary>
    /// Stays null until CheckFileLog builds it, and is set back to null when file logging is
    /// disabled.
    /// </summary>
    private string _filePath;
    /// <summary>
    /// Once this is set, AppendLogMessages returns without writing, and nothing here clears it
    /// again.
    /// </summary>
    private bool _fileLoggingFailed;
    /// <summary>
    /// Shared by all debug lines and created on first use; AutoFlush is off, so
    /// AppendDebugLineToFile decides when to flush.
    /// </summary>
    private static StreamWriter _debugFileWriter;
    private static bool _debugFileFailed;
    private static readonly object _debugFileLock = new object();
    /// <summary>
    /// UTC time of the last flush; starting at MinValue makes the first debug write flush at once.
    /// </summary>
    private static DateTime _lastDebugFileFlush = DateTime.MinValue;
    private readonly object _debugLogLock = new object();
    private readonly object _logLock = new object();
    private readonly object _fileLock = new object();
    private readonly Queue<string> _debugLogLines = new Queue<string>();

    protected LogController()
    {
        LogList = new ObservableCollection<LogMessage>();
        // BindingOperations belongs to WPF, so synchronization is only set up when that assembly
        // is loaded.
        if (IsWpfLoaded)
        {
            EnableCollectionSynchronization();
        }
        ClearCommand = new OperationCommand(Clear);
        CopySelectedCommand = new OperationCommand(CopySelected);
        CopyAllCommand = new OperationCommand(CopyAll);
    }

    /// <summary>
    /// The singleton is created lazily on first access, and every static member goes through it.
    /// </summary>
    public static LogController Instance => _mInstance ??= new LogController();

    public ObservableCollection<LogMessage> LogList { get; set; }
    public OperationCommand ClearCommand { get; set; }
    public OperationCommand CopySelectedCommand { get; set; }
    public OperationCommand CopyAllCommand { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    private void Clear(object param)
    {
        lock (_logLock)
        {
            LogList.Clear();
        }
    }

    public static void Clear()
    {
        Instance.Clear(null);
    }

    /// <summary>
    /// Order matters: debug routing runs first, so a routed message reaches neither the on-screen
    /// list nor the log file, even with force true. Diagnostic-only messages skip the screen
    /// but are still written to file.
    /// </summary>
    public static void Print(string message, bool force = true)
    {
        if (ShouldRouteToDebugLog(message))
        {
            PrintDebug(message);
            return;
        }

        var logMessage = new LogMessage() { DateTime = DateTime.Now, Message = message };
        if (!IsDiagnosticOnly(message))
        {
            Instance.InsertLogMessage(logMessage);
        }

        // With force false the message is still shown on screen but is kept out of the log file.
        if (force && SystemOptions.Instance.LogInFile)
        {
            Instance.AppendLogMessage(logMessage);
        }
    }

    /// <summary>
    /// Matching uses the trimmed start, ignoring case: "  [chart-reload] done" returns true. Null
    /// or blank text returns false, so it is still shown.
    /// </summary>
    private static bool IsDiagnosticOnly(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        string trimmed = message.TrimStart();
        return trimmed.StartsWith("[CHART-RELOAD]", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Custom script compile started", StringComparison.OrdinalIgnoreCase)
               || trimmed.StartsWith("Strategy kept running through script recompile", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("live heartbeat", StringComparison.OrdinalIgnoreCase)
               || trimmed.Contains("realtime bar processing active", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true only for lines starting with [CHART] or [WORKSPACE] that contain none of the
    /// failure words. For example "[CHART] loaded" is routed, while "[CHART] load failed" stays on
    /// screen.
    /// </summary>
    private static bool ShouldRouteToDebugLog(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        string trimmed = message.TrimStart();
        if (!trimmed.StartsWith("[CHART]", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("[WORKSPACE]", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Lowering the text once lets plain Contains checks match the failure words in any case.
        string lower = trimmed.ToLowerInvariant();
        return !lower.Contains("failed")
               && !lower.Contains("error")
               && !lower.Contains("exception")
               && !lower.Contains("cannot")
               && !lower.Contains("not found")
               && !lower.Contains("invalid");
    }

    public static void PrintDebug(string message)
    {
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
        var instance = Instance;
        lock (instance._debugLogLock)
        {
            // Dequeuing before the enqueue keeps the count at or below MaxInMemoryDebugLines.
            if (instance._debugLogLines.Count >= MaxInMemoryDebugLines)
            {
                instance._debugLogLines.Dequeue();
            }
            instance._debugLogLines.Enqueue(line);
        }

        // The file write runs after the queue lock is released and takes its own lock, so disk I/O
        // does not hold up snapshots.
        AppendDebugLineToFile(line);
    }

    private static void AppendDebugLineToFile(string line)
    {
        // After one failure every later debug line is kept in memory only.
        if (_debugFileFailed)
        {
            return;
        }

        try
        {
            lock (_debugFileLock)
            {
                if (_debugFileWriter == null)
                {
                    // A separate debug_ file named by local start time; the false argument
                    // overwrites a file of the same name.
                    string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalteVan", "Log");
                    Directory.CreateDirectory(directory);
                    string path = Path.Combine(directory, $"debug_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                    _debugFileWriter = new StreamWriter(path, false, Encoding.UTF8) { AutoFlush = false };
                }
                _debugFileWriter.WriteLine(line);
                var now = DateTime.UtcNow;
                // Flushes at most every two seconds: after a flush at time t, lines written before
                // t+2s stay buffered until a later line arrives at t+2s or after.
                if ((now - _lastDebugFileFlush).TotalSeconds >= 2)
                {
                    _debugFileWriter.Flush();
                    _lastDebugFileFlush = now;
                }
            }
        }
        catch
        {
            // Any exception drops the writer and sets the failure flag; dispose errors are ignored
            // so the catch itself never throws.
            try { _debugFileWriter?.Dispose(); } catch { }
            _debugFileWriter = null;
            _debugFileFailed = true;
        }
    }

    public static IReadOnlyList<string> SnapshotDebugLines()
    {
        var instance = Instance;
        lock (instance._debugLogLock)
        {
            // Returns a copy, oldest first, so callers can enumerate it without holding the lock.
            return instance._debugLogLines.ToList();
        }
    }

    public static IReadOnlyList<string> SnapshotLogLines()
    {
        lock (Instance._logLock)
        {
            // LogList is stored newest first, so Reverse returns oldest first, matching the order
            // of the debug snapshot.
            return Instance.LogList.Reverse().Select(message => message.ToString()).ToList();
        }
    }

    public static int InMemoryLogCount
    {
        get
        {
            var instance = Instance;
            lock (instance._logLock)
            {
                return instance.LogList.Count;
            }
        }
    }

    public static int InMemoryDebugLineCount
    {
        get
        {
            var instance = Instance;
            lock (instance._debugLogLock)
            {
                return instance._debugLogLines.Count;
            }
        }
    }

    public static string CurrentFilePath
    {
        get
        {
            var instance = Instance;
            lock (instance._fileLock)
            {
                return instance._filePath;
            }
        }
    }

    public static bool IsFileLoggingDisabled
    {
        get
        {
            var instance = Instance;
            lock (instance._fileLock)
            {
                return instance._fileLoggingFailed;
            }
        }
    }

    /// <summary>
    /// Each message is inserted without the routing or diagnostic-only checks, and all of them are
    /// written to the file in a single append, since there is no force flag.
    /// </summary>
    public static void Print(string[] messages)
    {
        var logMessages = new List<LogMessage>();
        foreach (var message in messages)
        {
            var logMessage = new LogMessage() { DateTime = DateTime.Now, Message = message };
            logMessages.Add(logMessage);
            Instance.InsertLogMessage(logMessage);
        }

        if (SystemOptions.Instance.LogInFile)
        {
            Instance.AppendLogMessages(logMessages);
        }
    }

    /// <summary>
    /// Picks the file path early when LogInFile is set; otherwise the path is chosen on the first
    /// append.
    /// </summary>
    public static void Init()
    {
        if (SystemOptions.Instance.LogInFile)
        {
            Instance.CheckFileLog();
        }
    }

    /// <summary>
    /// Sets the path only once: the name is log_ plus the local time as yyyyMMdd_HHmmss plus .txt,
    /// in Documents\GalteVan\Log.
    /// </summary>
    private void CheckFileLog()
    {
        if (!string.IsNullOrEmpty(_filePath))
        {
            return;
        }

        var dirName = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\GalteVan\\Log";
        Directory.CreateDirectory(dirName);
        var fileName = "log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
        _filePath = Path.Combine(dirName, fileName);
    }

    private void InsertLogMessage(LogMessage logMessage)
    {
        // Calls made off the dispatcher thread are queued; without WPF, or on the UI thread, the
        // entry is inserted directly.
        if (!IsWpfLoaded || !QueueOnDispatcher(logMessage))
        {
            InsertLogMessageOnCurrentThread(logMessage);
        }
    }

    /// <summary>
    /// WPF is loaded only in the program; elsewhere (tests, tools) there is no Application, so
    /// Application.Current is null and the WPF members below are never reached.
    /// </summary>
    internal static bool IsWpfLoaded => AppDomain.CurrentDomain.GetAssemblies()
        .Any(assembly => assembly.GetName().Name == "PresentationFramework");

    private void EnableCollectionSynchronization()
    {
        // WPF bindings then read LogList under _logLock, the same lock that inserts, clears and
        // snapshots take.
        BindingOperations.EnableCollectionSynchronization(LogList, _logLock);
    }

    /// <summary>
    /// False when there is no dispatcher or this is its thread, so the caller inserts inline.
    /// </summary>
    private bool QueueOnDispatcher(LogMessage logMessage)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            return false;
        }

        // BeginInvoke returns at once at Background priority, so the logging thread never waits
        // for the UI.
        dispatcher.BeginInvoke(() => InsertLogMessageOnCurrentThread(logMessage),
            System.Windows.Threading.DispatcherPriority.Background);
        return true;
    }

    private void InsertLogMessageOnCurrentThread(LogMessage logMessage)
    {
        lock (_logLock)
        {
            // Inserting at index 0 keeps the newest entry first, so trimming the tail drops the
            // oldest.
            LogList.Insert(0, logMessage);
            while (LogList.Count > MaxInMemoryLogMessages)
            {
                LogList.RemoveAt(LogList.Count - 1);
            }
        }
    }

    private void AppendLogMessage(LogMessage logMessage)
    {
        AppendLogMessages(new[] { logMessage });
    }

    private void AppendLogMessages(IEnumerable<LogMessage> logMessages)
    {
        // Null entries and blank lines are dropped; if none are left, the file is not touched.
        string[] lines = logMessages?
            .Select(message => message == null ? null : message.ToString())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToArray();
        if (lines == null || lines.Length == 0)
        {
            return;
        }

        lock (_fileLock)
        {
            if (_fileLoggingFailed)
            {
                return;
            }

            try
            {
                // Builds the path on demand when Init was not called or LogInFile was switched on
                // later.
                CheckFileLog();
                File.AppendAllLines(_filePath, lines);
            }
            catch (IOException ex)
            {
                // Only I/O and access errors disable file logging; any other exception reaches the
                // caller of Print.
                DisableFileLogging(ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                DisableFileLogging(ex);
            }
        }
    }

    /// <summary>
    /// Runs under _fileLock; the notice goes only to the on-screen list, never to the failed file.
    /// </summary>
    private void DisableFileLogging(Exception ex)
    {
        _fileLoggingFailed = true;
        _filePath = null;

        var logMessage = new LogMessage()
        {
            DateTime = DateTime.Now,
            Message = "File logging disabled: " + ex.Message
        };
        InsertLogMessage(logMessage);
    }

    private void CopySelected(object param)
    {
        // Takes a single entry or any collection, such as a list's selected items; items that are
        // not LogMessage are skipped.
        List<LogMessage> selectedMessages = param switch
        {
            LogMessage single => new List<LogMessage> { single },
            IEnumerable items => items.OfType<LogMessage>().ToList(),
            _ => new List<LogMessage>()
        };
        if (!selectedMessages.Any()) return;

        if (ClipboardHelper.TrySetText(FormatLogs(selectedMessages), out string error))
        {
            // The result is reported through Print, so it is also listed and may be written to the
            // file.
            Print($"Copied {selectedMessages.Count} log entries to clipboard");
        }
        else
        {
            Print($"Could not copy logs: {error}");
        }
    }

    private void CopyAll(object param)
    {
        List<LogMessage> logs;
        lock (_logLock)
        {
            // Takes a copy under the lock so that formatting and clipboard work run without
            // holding it.
            logs = LogList.ToList();
        }

        if (!logs.Any()) return;
        if (ClipboardHelper.TrySetText(FormatLogs(logs), out string error))
        {
            Print($"Copied all {logs.Count} log entries to clipboard");
        }
        else
        {
            Print($"Could not copy logs: {error}");
        }
    }

    private static string FormatLogs(IEnumerable<LogMessage> logs)
    {
        var builder = new StringBuilder();
        foreach (var log in logs)
        {
            // Each entry becomes one line, using LogMessage.ToString.
            builder.AppendLine(log.ToString());
        }
        return builder.ToString();
    }

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
