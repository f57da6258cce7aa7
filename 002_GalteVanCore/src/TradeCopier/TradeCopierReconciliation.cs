using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.TradeCopier;

/// <summary>
/// A follower order operation whose outcome is unknown. While it stands, the follower gets no
/// copies; it is kept in the journal so it survives a restart.
/// </summary>
internal sealed class TradeCopierReconciliationHold
{
    public Guid CopierId { get; set; }

    public string FollowerAccountName { get; set; }

    /// <summary>
    /// 0 when the follower had no connection; such a hold is checked on any connection.
    /// </summary>
    public int ConnectionId { get; set; }

    public string ClientOrderId { get; set; }

    public string Symbol { get; set; }

    public string ProviderScopeKey { get; set; }

    public bool IsStopOrder { get; set; }

    /// <summary>
    /// SUBMIT, CHANGE or CANCEL, upper case.
    /// </summary>
    public string OperationKind { get; set; }

    public string CommandId { get; set; }

    public DateTimeOffset CreatedAtUtc { get; set; }

    public string Reason { get; set; }

    /// <summary>
    /// One hold per copier, follower, client order, operation and command.
    /// </summary>
    [JsonIgnore]
    public string JournalKey =>
        $"{CopierId:N}|{FollowerAccountName}|{ClientOrderId}|{OperationKind}|{CommandId}".ToUpperInvariant();
}

/// <summary>
/// The holds of every copier in one JSON file: TradeCopier\reconciliation-holds.json beside the
/// copier configurations when no path is given. Each change rewrites the file through a temporary
/// file, so a crash mid-write leaves the previous contents.
/// </summary>
internal sealed class TradeCopierReconciliationJournal
{
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };
    private readonly object _gate = new object();
    private readonly string _path;

    public TradeCopierReconciliationJournal(string path)
    {
        _path = string.IsNullOrWhiteSpace(path)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "GalteVan", "TradeCopier", "reconciliation-holds.json")
            : path;
    }

    /// <summary>
    /// A missing file means no holds; an unreadable one throws, so a copier never starts while
    /// its holds are unknown.
    /// </summary>
    public IReadOnlyList<TradeCopierReconciliationHold> Load(Guid copierId)
    {
        lock (_gate)
        {
            return ReadAll().Where(hold => hold.CopierId == copierId).ToList();
        }
    }

    public void Upsert(TradeCopierReconciliationHold hold)
    {
        ArgumentNullException.ThrowIfNull(hold);
        lock (_gate)
        {
            var holds = ReadAll();
            holds.RemoveAll(existing => existing.JournalKey == hold.JournalKey);
            holds.Add(hold);
            WriteAll(holds);
        }
    }

    public void Remove(TradeCopierReconciliationHold hold)
    {
        ArgumentNullException.ThrowIfNull(hold);
        lock (_gate)
        {
            var holds = ReadAll();
            if (holds.RemoveAll(existing => existing.JournalKey == hold.JournalKey) > 0)
                WriteAll(holds);
        }
    }

    private List<TradeCopierReconciliationHold> ReadAll()
    {
        if (!File.Exists(_path))
            return new List<TradeCopierReconciliationHold>();

        return JsonSerializer.Deserialize<List<TradeCopierReconciliationHold>>(File.ReadAllText(_path), JsonOptions)
               ?? new List<TradeCopierReconciliationHold>();
    }

    private void WriteAll(List<TradeCopierReconciliationHold> holds)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
        var temporaryPath = _path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(holds, JsonOptions));
        File.Move(temporaryPath, _path, overwrite: true);
    }
}

/// <summary>
/// Asks the follower's provider what became of a held order and, when the answer is conclusive
/// for that very order (and command, when the hold names one), removes the hold from the journal.
/// </summary>
internal sealed class TradeCopierReconciliationCoordinator
{
    private readonly TradeCopierReconciliationJournal _journal;

    public TradeCopierReconciliationCoordinator(TradeCopierReconciliationJournal journal)
    {
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
    }

    public async Task<TradeCopierReconciliationAttempt> TryResolveAsync(
        TradeCopierReconciliationHold hold,
        IClientOrderReconciliationProvider provider)
    {
        ArgumentNullException.ThrowIfNull(hold);
        ArgumentNullException.ThrowIfNull(provider);

        var result = await provider.ReconcileClientOrderAsync(new ClientOrderReconciliationRequest
        {
            ClientOrderId = hold.ClientOrderId,
            CommandId = hold.CommandId,
            OperationKind = string.IsNullOrWhiteSpace(hold.OperationKind) ? "SUBMIT" : hold.OperationKind,
            Symbol = hold.Symbol,
            ProviderScopeKey = hold.ProviderScopeKey,
            IsStopOrder = hold.IsStopOrder
        }).ConfigureAwait(false);

        // An answer about another order or another command never releases this hold.
        var released = result != null
            && result.IsConclusive
            && string.Equals(result.ClientOrderId, hold.ClientOrderId, StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(hold.CommandId)
                || string.Equals(result.CommandId, hold.CommandId, StringComparison.OrdinalIgnoreCase));
        // The journal entry goes first: if removing it fails, the hold stays pending in memory too.
        if (released)
            _journal.Remove(hold);

        return new TradeCopierReconciliationAttempt(released, result);
    }
}

internal sealed class TradeCopierReconciliationAttempt
{
    public TradeCopierReconciliationAttempt(bool released, ClientOrderReconciliationResult result)
    {
        Released = released;
        Result = result;
    }

    public bool Released { get; }

    public ClientOrderReconciliationResult Result { get; }
}
