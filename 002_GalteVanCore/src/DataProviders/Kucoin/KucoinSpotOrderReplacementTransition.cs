/*
 * Coordinates replacing a spot order with one that has a new exchange order id, so that data still
 * arriving under the old id cannot overwrite the moved order. The three concurrent lookup maps
 * belong to the caller and are changed here. The pending and superseded maps are private and
 * guarded by one lock. TryBegin records a pending replacement keyed by the old order id and, if
 * given, the client oid. Promote, or TryAdoptSnapshotIdentity once a snapshot shows the new id,
 * moves the order to the new id and marks the old id as superseded. Abort puts the order back on
 * its old id. TryApplySnapshot and IsSuperseded let callers drop data about old ids.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;

namespace GalteVan.Core.DataProviders.Kucoin
{
    internal sealed class KucoinSpotOrderReplacementTransition
    {
        private readonly ConcurrentDictionary<string, Order> _ordersByOrderId;
        private readonly ConcurrentDictionary<string, Order> _ordersByClientOid;
        private readonly ConcurrentDictionary<string, IReadOnlyList<Order>> _linkedOrdersByOrderId;
        /// <summary>
        /// Maps each superseded id to the current id; PromoteUnsafe rewrites older entries, so a
        /// chain of replacements always points to the latest id.
        /// </summary>
        private readonly Dictionary<string, string> _supersededOrderIds = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both pending maps hold the same PendingReplacement instance, and RemovePendingUnsafe
        /// removes both keys together.
        /// </summary>
        private readonly Dictionary<string, PendingReplacement> _pendingByOldOrderId = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, PendingReplacement> _pendingByClientOid = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards only the three private dictionaries, but holding it also keeps each multi-step
        /// update of the shared maps whole relative to other calls on this class.
        /// </summary>
        private readonly object _gate = new();

        public KucoinSpotOrderReplacementTransition(
            ConcurrentDictionary<string, Order> ordersByOrderId,
            ConcurrentDictionary<string, Order> ordersByClientOid,
            ConcurrentDictionary<string, IReadOnlyList<Order>> linkedOrdersByOrderId)
        {
            _ordersByOrderId = ordersByOrderId ?? throw new ArgumentNullException(nameof(ordersByOrderId));
            _ordersByClientOid = ordersByClientOid ?? throw new ArgumentNullException(nameof(ordersByClientOid));
            _linkedOrdersByOrderId = linkedOrdersByOrderId ?? throw new ArgumentNullException(nameof(linkedOrdersByOrderId));
        }

        public void Promote(Order order, string oldOrderId, string newOrderId)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (string.IsNullOrWhiteSpace(oldOrderId))
                throw new ArgumentException("The superseded KuCoin order id is required.", nameof(oldOrderId));
            if (string.IsNullOrWhiteSpace(newOrderId))
                throw new ArgumentException("The replacement KuCoin order id is required.", nameof(newOrderId));

            // Ids are trimmed so they match the trimmed keys stored by the other methods.
            oldOrderId = oldOrderId.Trim();
            newOrderId = newOrderId.Trim();
            lock (_gate)
            {
                PromoteUnsafe(order, oldOrderId, newOrderId);
            }
        }

        /// <summary>
        /// Returns false when the old id or the client oid already has a pending replacement, so
        /// each key can have only one replacement in flight.
        /// </summary>
        public bool TryBegin(Order order, string oldOrderId, string clientOid)
        {
            if (order == null || string.IsNullOrWhiteSpace(oldOrderId))
                return false;

            oldOrderId = oldOrderId.Trim();
            clientOid = string.IsNullOrWhiteSpace(clientOid) ? null : clientOid.Trim();
            lock (_gate)
            {
                if (_pendingByOldOrderId.ContainsKey(oldOrderId) ||
                    (clientOid != null && _pendingByClientOid.ContainsKey(clientOid)))
                {
                    return false;
                }

                var pending = new PendingReplacement(order, oldOrderId, clientOid);
                _pendingByOldOrderId[oldOrderId] = pending;
                if (clientOid != null)
                    _pendingByClientOid[clientOid] = pending;
                return true;
            }
        }

        public void Abort(Order order, string oldOrderId, string clientOid)
        {
            if (order == null || string.IsNullOrWhiteSpace(oldOrderId))
                return;

            oldOrderId = oldOrderId.Trim();
            clientOid = string.IsNullOrWhiteSpace(clientOid) ? null : clientOid.Trim();
            lock (_gate)
            {
                RemovePendingUnsafe(order, oldOrderId, clientOid);
                // The order gets its old identity back and returns to Working under both lookup
                // keys.
                order.Sid = oldOrderId;
                order.RealGuid = oldOrderId;
                order.OrderState = OrderState.Working;
                _ordersByOrderId[oldOrderId] = order;
                if (clientOid != null)
                    _ordersByClientOid[clientOid] = order;
            }
        }

        public bool IsPending(string orderId, string clientOid = null)
        {
            lock (_gate)
            {
                return (!string.IsNullOrWhiteSpace(orderId) && _pendingByOldOrderId.ContainsKey(orderId.Trim())) ||
                    (!string.IsNullOrWhiteSpace(clientOid) && _pendingByClientOid.ContainsKey(clientOid.Trim()));
            }
        }

        /// <summary>
        /// The apply callback runs under the lock, so no promotion can happen between the check and
        /// the update; data for superseded or still-pending old ids is refused.
        /// </summary>
        public bool TryApplySnapshot(string orderId, Action apply)
        {
            if (apply == null)
                throw new ArgumentNullException(nameof(apply));

            lock (_gate)
            {
                if (IsSupersededUnsafe(orderId) || IsPendingOldOrderUnsafe(orderId))
                    return false;

                apply();
                return true;
            }
        }

        public bool TryAdoptSnapshotIdentity(Order order, string orderId, string clientOid)
        {
            return TryAdoptSnapshotIdentity(order, orderId, clientOid, out _);
        }

        /// <summary>
        /// Superseded ids are refused. A pending match is promoted only once the snapshot shows a
        /// different id. With no pending match, the snapshot ids are copied onto the order and into
        /// the lookup maps.
        /// </summary>
        public bool TryAdoptSnapshotIdentity(
            Order order,
            string orderId,
            string clientOid,
            out bool promotedPendingReplacement)
        {
            promotedPendingReplacement = false;
            if (order == null)
                return false;

            lock (_gate)
            {
                if (IsSupersededUnsafe(orderId))
                    return false;

                var normalizedOrderId = string.IsNullOrWhiteSpace(orderId) ? null : orderId.Trim();
                var normalizedClientOid = string.IsNullOrWhiteSpace(clientOid) ? null : clientOid.Trim();
                var pending = FindPendingUnsafe(order, normalizedOrderId, normalizedClientOid);
                if (pending != null)
                {
                    // The snapshot still shows the old id, or no id at all, so the replacement is
                    // not confirmed yet and nothing changes.
                    if (normalizedOrderId == null ||
                        string.Equals(normalizedOrderId, pending.OldOrderId, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    // pending.Order is used rather than the argument, because the match may have
                    // come through the client oid and refer to a different instance.
                    PromoteUnsafe(pending.Order, pending.OldOrderId, normalizedOrderId);
                    if (normalizedClientOid != null)
                        _ordersByClientOid[normalizedClientOid] = pending.Order;
                    promotedPendingReplacement = true;
                    return true;
                }

                if (normalizedOrderId != null)
                {
                    order.Sid = normalizedOrderId;
                    order.RealGuid = normalizedOrderId;
                    _ordersByOrderId[normalizedOrderId] = order;
                }
                if (normalizedClientOid != null)
                    _ordersByClientOid[normalizedClientOid] = order;
                return true;
            }
        }

        public bool IsSuperseded(string orderId)
        {
            lock (_gate)
            {
                return IsSupersededUnsafe(orderId);
            }
        }

        public void Clear()
        {
            lock (_gate)
            {
                _supersededOrderIds.Clear();
                _pendingByOldOrderId.Clear();
                _pendingByClientOid.Clear();
            }
        }

        /// <summary>
        /// Example: after A is replaced by B, the map holds A→B; when B is replaced by C, A→B is
        /// rewritten to A→C and B→C is added. When the two ids are equal, only the order fields and
        /// maps are refreshed.
        /// </summary>
        private void PromoteUnsafe(Order order, string oldOrderId, string newOrderId)
        {
            IReadOnlyList<Order> linkedOrders = null;
            if (!string.Equals(oldOrderId, newOrderId, StringComparison.OrdinalIgnoreCase))
            {
                _ordersByOrderId.TryRemove(oldOrderId, out _);
                // The linked orders move to the new id only if the list contains this order and
                // the old entry was actually removed.
                if (_linkedOrdersByOrderId.TryGetValue(oldOrderId, out var currentLinkedOrders) &&
                    currentLinkedOrders != null &&
                    currentLinkedOrders.Contains(order) &&
                    _linkedOrdersByOrderId.TryRemove(oldOrderId, out _))
                {
                    linkedOrders = currentLinkedOrders;
                }

                foreach (var alias in _supersededOrderIds
                    .Where(pair => string.Equals(pair.Value, oldOrderId, StringComparison.OrdinalIgnoreCase))
                    .Select(pair => pair.Key)
                    .ToList())
                {
                    _supersededOrderIds[alias] = newOrderId;
                }

                _supersededOrderIds[oldOrderId] = newOrderId;
            }

            // The order's Guid is passed as the client oid, so pending entries keyed by either id
            // are cleared for this order.
            RemovePendingUnsafe(order, oldOrderId, order.Guid);
            order.Sid = newOrderId;
            order.RealGuid = newOrderId;
            order.RealId = 0L;
            order.OrderState = OrderState.Working;
            // Quantity 10 with 3 filled gives a remaining quantity of 7; a quantity of zero leaves
            // the remaining quantity untouched.
            if (order.Quantity > 0)
                order.RemainingQuantity = Math.Max(0D, order.Quantity - order.FilledQuantity);

            _ordersByOrderId[newOrderId] = order;
            if (!string.IsNullOrWhiteSpace(order.Guid))
                _ordersByClientOid[order.Guid] = order;
            if (linkedOrders != null)
                _linkedOrdersByOrderId[newOrderId] = linkedOrders;
        }

        private PendingReplacement FindPendingUnsafe(Order order, string orderId, string clientOid)
        {
            // Lookup order is client oid first, then the old order id, then a scan for the same
            // order instance.
            if (clientOid != null && _pendingByClientOid.TryGetValue(clientOid, out var byClientOid))
                return byClientOid;
            if (orderId != null && _pendingByOldOrderId.TryGetValue(orderId, out var byOrderId))
                return byOrderId;
            return _pendingByOldOrderId.Values.FirstOrDefault(pending => ReferenceEquals(pending.Order, order));
        }

        /// <summary>
        /// An entry is removed only when it belongs to this same order instance, and its partner
        /// key in the other pending map is removed with it.
        /// </summary>
        private void RemovePendingUnsafe(Order order, string oldOrderId, string clientOid)
        {
            if (!string.IsNullOrWhiteSpace(oldOrderId) &&
                _pendingByOldOrderId.TryGetValue(oldOrderId.Trim(), out var byOrderId) &&
                ReferenceEquals(byOrderId.Order, order))
            {
                _pendingByOldOrderId.Remove(oldOrderId.Trim());
                if (!string.IsNullOrWhiteSpace(byOrderId.ClientOid))
                    _pendingByClientOid.Remove(byOrderId.ClientOid);
            }

            if (!string.IsNullOrWhiteSpace(clientOid) &&
                _pendingByClientOid.TryGetValue(clientOid.Trim(), out var byClientOid) &&
                ReferenceEquals(byClientOid.Order, order))
            {
                _pendingByClientOid.Remove(clientOid.Trim());
                _pendingByOldOrderId.Remove(byClientOid.OldOrderId);
            }
        }

        private bool IsSupersededUnsafe(string orderId)
        {
            return !string.IsNullOrWhiteSpace(orderId) && _supersededOrderIds.ContainsKey(orderId.Trim());
        }

        private bool IsPendingOldOrderUnsafe(string orderId)
        {
            return !string.IsNullOrWhiteSpace(orderId) && _pendingByOldOrderId.ContainsKey(orderId.Trim());
        }

        private sealed record PendingReplacement(Order Order, string OldOrderId, string ClientOid);
    }
}
