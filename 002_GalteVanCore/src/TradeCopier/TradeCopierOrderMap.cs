using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Core.TradeCopier;

/// <summary>
/// Which follower orders were made from which source order, so later changes and cancels of the
/// source can be mirrored. Keyed by the source order id, ignoring case.
/// </summary>
internal sealed class TradeCopierOrderMap
{
    private readonly ConcurrentDictionary<string, TradeCopyRelationship> _relationships =
        new ConcurrentDictionary<string, TradeCopyRelationship>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every copy of one source order shares one relationship, so a second fill of the same order
    /// adds its follower records to the first one's.
    /// </summary>
    public TradeCopyRelationship GetOrCreate(CopyOrder copyOrder)
    {
        ArgumentNullException.ThrowIfNull(copyOrder);
        var sourceKey = copyOrder.SourceOrderId ?? copyOrder.Id.ToString("N");
        return _relationships.GetOrAdd(sourceKey, key => new TradeCopyRelationship(key, copyOrder));
    }

    public TradeCopyRelationship FindBySourceOrderId(string sourceOrderId)
    {
        if (string.IsNullOrWhiteSpace(sourceOrderId))
            return null;

        return _relationships.TryGetValue(sourceOrderId, out var relationship) ? relationship : null;
    }

    /// <summary>
    /// The follower records of every source order.
    /// </summary>
    public IEnumerable<TradeCopyFollowerRecord> GetFollowerRecords()
    {
        return _relationships.Values.SelectMany(relationship => relationship.GetFollowerSnapshot());
    }
}

/// <summary>
/// One source order and the follower orders copied from it.
/// </summary>
internal sealed class TradeCopyRelationship
{
    private readonly object _gate = new object();
    private readonly List<TradeCopyFollowerRecord> _followers = new List<TradeCopyFollowerRecord>();
    private double _sourceQuantity;
    private double? _sourceLimitPrice;
    private double? _sourceStopPrice;

    public TradeCopyRelationship(string sourceKey, CopyOrder copyOrder)
    {
        SourceKey = sourceKey;
        SourceOrderId = copyOrder.SourceOrderId;
        Symbol = copyOrder.Symbol;
        _sourceQuantity = copyOrder.Quantity;
        _sourceLimitPrice = copyOrder.LimitPrice;
        _sourceStopPrice = copyOrder.StopPrice;
    }

    public string SourceKey { get; }

    public string SourceOrderId { get; }

    public string Symbol { get; }

    /// <summary>
    /// A later result for the same follower order (same follower and client order id) replaces
    /// the earlier one; any other result is added.
    /// </summary>
    public void RecordFollower(TradeCopyFollowerRecord record)
    {
        if (record == null)
            return;

        lock (_gate)
        {
            var index = _followers.FindIndex(existing =>
                string.Equals(existing.FollowerAccountName, record.FollowerAccountName, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(record.ClientOrderId)
                && string.Equals(existing.ClientOrderId, record.ClientOrderId, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
                _followers[index] = record;
            else
                _followers.Add(record);
        }
    }

    public IReadOnlyList<TradeCopyFollowerRecord> GetFollowerSnapshot()
    {
        lock (_gate)
        {
            return _followers.ToList();
        }
    }

    /// <summary>
    /// Records the source order's quantity and prices; true when one of them differs from what was
    /// recorded before, so an update that only moved the order's state is not mirrored.
    /// </summary>
    public bool TryUpdateSourceTerms(double quantity, double? limitPrice, double? stopPrice)
    {
        lock (_gate)
        {
            if (Math.Abs(_sourceQuantity - quantity) <= 0.00000001d
                && Nullable.Equals(_sourceLimitPrice, limitPrice)
                && Nullable.Equals(_sourceStopPrice, stopPrice))
            {
                return false;
            }

            _sourceQuantity = quantity;
            _sourceLimitPrice = limitPrice;
            _sourceStopPrice = stopPrice;
            return true;
        }
    }
}

/// <summary>
/// The outcome of one copy to one follower. A successful close-only copy that found nothing to
/// close has no follower order id.
/// </summary>
internal sealed class TradeCopyFollowerRecord
{
    public string FollowerAccountName { get; set; }

    public bool Success { get; set; }

    public string ErrorMessage { get; set; }

    public string ClientOrderId { get; set; }

    public string FollowerOrderId { get; set; }

    public string FollowerRealOrderId { get; set; }

    public double LatencyMs { get; set; }

    public int Attempts { get; set; }

    public bool OutcomeUnknown { get; set; }

    public bool RequiresReconciliation { get; set; }
}
