/*
 * Supports trade copying with per-instrument success counters, a formatted error record, a
 * coalescible queued change or cancel of a follower's working order, and a process-wide registry
 * that keeps an account from being a copier follower and a marketplace publisher at once. Registry
 * state is three static collections guarded by one lock. Role changes go through lease ids:
 * acquire returns or takes an id, and release must present the same id. An account left with open
 * exposure after its follower role ends cannot publish until it is flat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;

namespace GalteVan.Core.TradeCopier;

/// <summary>
/// OrdersCopied always equals SuccessfulOrders plus FailedOrders, because each Record method
/// increments it together with exactly one of them.
/// </summary>
public class InstrumentStatistics
{
    public string InstrumentName { get; set; }
    public int OrdersCopied { get; private set; }
    public int SuccessfulOrders { get; private set; }
    public int FailedOrders { get; private set; }
    public int TotalQuantity { get; private set; }

    public DateTime? LastOrderTime { get; private set; }

    public InstrumentStatistics(string instrumentName)
    {
        InstrumentName = instrumentName;
    }

    public void RecordSuccess(double quantity)
    {
        OrdersCopied++;
        SuccessfulOrders++;
        // Math.Round uses banker's rounding, so 2.5 adds 2 and 3.5 adds 4; fractional parts are
        // lost on each call.
        TotalQuantity += (int)Math.Round(quantity);
        LastOrderTime = DateTime.Now;
    }

    public void RecordFailure()
    {
        OrdersCopied++;
        FailedOrders++;
        LastOrderTime = DateTime.Now;
    }

    public double GetSuccessRate()
    {
        if (OrdersCopied == 0) return 0;
        // Returns a percentage from 0 to 100, for example 3 successes in 4 copies gives 75; with
        // no copies it returns 0 instead of dividing by zero.
        return (double)SuccessfulOrders / OrdersCopied * 100;
    }
}


public class TradeCopyError
{
    public DateTime Timestamp { get; set; }
    public string AccountName { get; set; }
    public string InstrumentName { get; set; }
    public string ErrorMessage { get; set; }

    public override string ToString()
    {
        // Shows only the time of day, for example "[14:03:07] Acct - ES: rejected".
        return $"[{Timestamp:HH:mm:ss}] {AccountName} - {InstrumentName}: {ErrorMessage}";
    }
}

/// <summary>
/// A pending change or cancel for one source order. Mutations whose QueueKey matches can be
/// collapsed by Merge into one.
/// </summary>
internal sealed class TradeCopierWorkingOrderMutation
{
    private TradeCopierWorkingOrderMutation(
        TradeCopyRelationship relationship,
        Order sourceOrder,
        TradeCopierWorkingOrderMutationKind kind,
        double? targetMaximumQuantity = null,
        bool closeFollowerPosition = false)
    {
        Relationship = relationship ?? throw new ArgumentNullException(nameof(relationship));
        // Stores the result of Clone() instead of the caller's reference; a null order stays null,
        // which only the cancel path allows.
        SourceOrder = sourceOrder == null ? null : (Order)sourceOrder.Clone();
        Kind = kind;
        TargetMaximumQuantity = targetMaximumQuantity;
        CloseFollowerPosition = closeFollowerPosition;
        // The key comes from the relationship's SourceKey, and Merge compares keys
        // case-insensitively.
        QueueKey = relationship.SourceKey;
    }

    public string QueueKey { get; }
    public TradeCopyRelationship Relationship { get; }
    public Order SourceOrder { get; }
    public TradeCopierWorkingOrderMutationKind Kind { get; }
    public double? TargetMaximumQuantity { get; }
    public bool CloseFollowerPosition { get; }

    public static TradeCopierWorkingOrderMutation CreateChange(
        TradeCopyRelationship relationship,
        Order sourceOrder,
        double? targetMaximumQuantity = null,
        bool closeFollowerPosition = false)
    {
        if (sourceOrder == null)
            throw new ArgumentNullException(nameof(sourceOrder));
        return new TradeCopierWorkingOrderMutation(
            relationship,
            sourceOrder,
            TradeCopierWorkingOrderMutationKind.Change,
            targetMaximumQuantity,
            closeFollowerPosition);
    }

    public static TradeCopierWorkingOrderMutation CreateCancel(
        TradeCopyRelationship relationship,
        Order sourceOrder)
    {
        return new TradeCopierWorkingOrderMutation(
            relationship,
            sourceOrder,
            TradeCopierWorkingOrderMutationKind.Cancel);
    }

    /// <summary>
    /// A queued cancel is never replaced. Otherwise the newer mutation wins: Change then Cancel
    /// gives Cancel, Cancel then Change keeps Cancel, and Change then Change keeps the newer one. A
    /// null newer keeps this one, and a different key throws.
    /// </summary>
    public TradeCopierWorkingOrderMutation Merge(TradeCopierWorkingOrderMutation newer)
    {
        if (newer == null)
            return this;

        if (!string.Equals(QueueKey, newer.QueueKey, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Only mutations for the same source order can be coalesced.");
        }

        if (Kind == TradeCopierWorkingOrderMutationKind.Cancel)
            return this;

        return newer;
    }
}

/// <summary>
/// Process-wide authority for account origin. An account that is publishing
/// as a marketplace source cannot be reused as a trade-copier follower, and
/// an account that is actively following a source cannot simultaneously
/// publish another marketplace source. Either binding must be released
/// before the account may change role.
/// </summary>
internal static class TradeOriginAccountRegistry
{
    /// <summary>
    /// The one lock for all three collections, so role checks and lease updates happen atomically.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Maps each account to the set of lease ids holding it as a follower. Keys compare by
    /// reference identity, and several leases can share an account.
    /// </summary>
    private static readonly Dictionary<Account, HashSet<Guid>> CopierFollowerLeases =
        new(AccountReferenceComparer.Instance);
    /// <summary>
    /// Allows at most one publisher lease per account.
    /// </summary>
    private static readonly Dictionary<Account, Guid> ManualPublisherLeases =
        new(AccountReferenceComparer.Instance);
    /// <summary>
    /// Accounts whose last follower lease was released while they still had positions or live
    /// orders.
    /// </summary>
    private static readonly HashSet<Account> CopierFollowerExposureResidue =
        new(AccountReferenceComparer.Instance);

    public static void AcquireCopierFollowers(Guid leaseId, IEnumerable<Account> accounts)
    {
        if (leaseId == Guid.Empty)
            throw new ArgumentException("A copier follower lease id is required.", nameof(leaseId));

        // A null sequence means no accounts; null entries are dropped and duplicate references are
        // collapsed.
        var requestedAccounts = (accounts ?? Enumerable.Empty<Account>())
            .Where(account => account != null)
            .Distinct(AccountReferenceComparer.Instance)
            .ToArray();

        lock (Gate)
        {
            // The publisher conflict is checked for all accounts before any lease is added, so a
            // rejected request leaves no partial registration.
            if (requestedAccounts.FirstOrDefault(ManualPublisherLeases.ContainsKey) != null)
            {
                throw new InvalidOperationException(
                    "An account publishing manual marketplace orders cannot also be a trade-copier follower.");
            }

            foreach (var account in requestedAccounts)
            {
                if (!CopierFollowerLeases.TryGetValue(account, out var leases))
                {
                    leases = new HashSet<Guid>();
                    CopierFollowerLeases.Add(account, leases);
                }

                // Re-adding the same lease id for an account has no effect because the set ignores
                // duplicates.
                leases.Add(leaseId);
            }
        }
    }

    public static Guid AcquireManualPublisher(Account account)
    {
        ArgumentNullException.ThrowIfNull(account);

        lock (Gate)
        {
            // The flatness check runs before the role checks, so an exposed account fails with
            // this message first.
            EnsurePublisherStartsFlat(account);

            if (CopierFollowerLeases.TryGetValue(account, out var followerLeases) &&
                followerLeases.Count > 0)
            {
                throw new InvalidOperationException(
                    "A trade-copier follower account cannot publish manual marketplace orders.");
            }

            if (CopierFollowerExposureResidue.Contains(account))
            {
                if (HasOpenExposure(account))
                {
                    throw new InvalidOperationException(
                        "This former trade-copier follower account still has open exposure. Flatten and cancel its orders before publishing manual marketplace trades.");
                }

                // The residue mark is cleared once the account is seen flat.
                CopierFollowerExposureResidue.Remove(account);
            }

            if (ManualPublisherLeases.ContainsKey(account))
                throw new InvalidOperationException("This account is already publishing a manual marketplace source.");

            // The caller must keep this id; ReleaseManualPublisher ignores any other id.
            var leaseId = Guid.NewGuid();
            ManualPublisherLeases.Add(account, leaseId);
            return leaseId;
        }
    }

    public static void EnsurePublisherStartsFlat(Account account)
    {
        ArgumentNullException.ThrowIfNull(account);
        if (HasOpenExposure(account))
        {
            throw new InvalidOperationException(
                "Marketplace publishing must start from a flat account with no working orders.");
        }
    }

    public static void ReleaseCopierFollowers(Guid leaseId)
    {
        if (leaseId == Guid.Empty)
            return;

        lock (Gate)
        {
            // Iterates over a copied key array because the loop removes dictionary entries.
            foreach (var account in CopierFollowerLeases.Keys.ToArray())
            {
                var leases = CopierFollowerLeases[account];
                leases.Remove(leaseId);
                if (leases.Count != 0)
                    continue;

                CopierFollowerLeases.Remove(account);
                // Exposure is sampled at release time, so an account that is still open keeps
                // blocking AcquireManualPublisher until it is flat.
                if (HasOpenExposure(account))
                    CopierFollowerExposureResidue.Add(account);
                else
                    CopierFollowerExposureResidue.Remove(account);
            }
        }
    }

    public static void ReleaseManualPublisher(Account account, Guid leaseId)
    {
        if (account == null || leaseId == Guid.Empty)
            return;

        lock (Gate)
        {
            // Removes the entry only when the ids match, so an old id cannot release a newer
            // publisher lease.
            if (ManualPublisherLeases.TryGetValue(account, out var activeLease) &&
                activeLease == leaseId)
            {
                ManualPublisherLeases.Remove(account);
            }
        }
    }

    internal static bool IsCopierFollower(Account account)
    {
        lock (Gate)
        {
            // A null account returns false.
            return account != null &&
                CopierFollowerLeases.TryGetValue(account, out var leases) &&
                leases.Count > 0;
        }
    }

    /// <summary>
    /// Open exposure means a position with an instrument that is not flat and has an absolute
    /// quantity above 1e-8, or any order in one of the listed pending or working states; orders in
    /// any other state do not count.
    /// </summary>
    private static bool HasOpenExposure(Account account)
    {
        if (account.GetPositionsSnapshot().Any(position =>
            position?.Instrument != null &&
            position.MarketPosition != MarketPosition.Flat &&
            Math.Abs(position.Quantity) > 0.00000001))
        {
            return true;
        }

        return account.GetOrdersSnapshot().Any(order =>
            order != null &&
            order.OrderState is OrderState.Initialized or
                OrderState.Submitted or
                OrderState.Accepted or
                OrderState.AcceptedByRisk or
                OrderState.Working or
                OrderState.PartFilled or
                OrderState.TriggerPending or
                OrderState.ChangePending or
                OrderState.ChangeSubmitted);
    }

    private sealed class AccountReferenceComparer : IEqualityComparer<Account>
    {
        public static AccountReferenceComparer Instance { get; } = new();

        public bool Equals(Account left, Account right) => ReferenceEquals(left, right);

        /// <summary>
        /// Uses the identity hash so it stays consistent with reference Equals, even if Account
        /// overrides GetHashCode.
        /// </summary>
        public int GetHashCode(Account value) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
    }
}
