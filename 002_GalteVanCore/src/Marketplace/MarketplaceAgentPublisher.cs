/*
 * Publishes a trading account's order lifecycle to a Marketplace relay. Broker order-change events
 * are filtered, deduplicated and turned into sequenced event batches, and snapshots report working
 * orders, net positions and publisher state. Every batch goes to the journal and into an in-memory
 * channel, and a single background loop POSTs each batch with a bearer token, retrying with
 * backoff until it can be acknowledged in the journal. StartAsync must run first: it validates
 * relay access, re-queues pending journal batches, and under the shared lock subscribes to order
 * changes and captures a baseline snapshot that requires a flat account. A heartbeat loop queues a
 * snapshot every 15 seconds, and StopAsync unsubscribes, queues a final stopping snapshot,
 * completes the channel and waits briefly for both loops.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using GalteVan.Core.Classes;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Core.Marketplace.Contracts;

namespace GalteVan.Core.Marketplace
{
    /// <summary>
    /// Can be started again after StopAsync, because the running check uses _stopping and each
    /// start creates a new outbox; the session id and the per-order tracking maps carry over across
    /// restarts.
    /// </summary>
    public sealed class MarketplaceAgentPublisher : IAsyncDisposable
    {
        private readonly Account _account;
        /// <summary>
        /// Unbounded, so TryWrite fails only once the writer has been completed; one reader
        /// (PublishLoopAsync) and several writers (the order-change handler, the heartbeat loop,
        /// StartAsync and StopAsync).
        /// </summary>
        private Channel<MarketplaceAgentEventBatch> _outbox = Channel.CreateUnbounded<MarketplaceAgentEventBatch>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
        /// <summary>
        /// Orders that have been published and have not reached a final event, keyed by resolved
        /// order id; the stored fingerprint and filled quantity let repeated notifications with no
        /// change produce no event.
        /// </summary>
        private readonly Dictionary<string, PublishedOrderState> _orders = new(StringComparer.Ordinal);
        /// <summary>
        /// Fingerprint of each order's last published final state, so a repeated Filled, Cancelled,
        /// Rejected or Expired notification is not sent twice; kept at no more than 10,000 entries.
        /// </summary>
        private readonly Dictionary<string, string> _terminalFingerprints = new(StringComparer.Ordinal);
        /// <summary>
        /// Guards _orders, _terminalFingerprints, _startupBaselineEstablished and snapshot
        /// queueing; the handler and the heartbeat and stop paths all take it.
        /// </summary>
        private readonly object _gate = new();
        private readonly Guid _listingPublicId;
        private readonly string _listingVersion;
        /// <summary>
        /// Created per instance and stamped on every batch, event and status; the source generation
        /// id instead comes from the journal.
        /// </summary>
        private readonly Guid _publisherSessionPublicId = Guid.NewGuid();
        private readonly MarketplaceAgentSourceType _sourceType;
        private readonly MarketplaceOrderSourceFilter _sourceFilter;
        private readonly Func<CancellationToken, Task<MarketplacePublisherAccessDescriptor>> _accessFactory;
        private readonly MarketplacePublisherJournal _journal;
        /// <summary>
        /// A relay POST that takes longer than ten seconds is cancelled by HttpClient, and the
        /// publish loop treats that like any other retryable failure.
        /// </summary>
        private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Non-null only while running; StartAsync uses it as the already-running check and
        /// StopAsync as the not-running check.
        /// </summary>
        private CancellationTokenSource? _stopping;
        private Task? _worker;
        private Task? _heartbeatWorker;
        /// <summary>
        /// Current relay lease; replaced when missing or within a minute of expiry, and cleared
        /// after a 401 or 403 response.
        /// </summary>
        private MarketplacePublisherAccessDescriptor? _access;
        /// <summary>
        /// Stays Guid.Empty unless the source type is ManualTrader and StartAsync took the registry
        /// lease.
        /// </summary>
        private Guid _manualAccountLeaseId;
        /// <summary>
        /// Volatile because the heartbeat loop and the order-change handler read it without always
        /// holding the lock.
        /// </summary>
        private volatile bool _isStopping;
        /// <summary>
        /// Order events are dropped until the startup baseline snapshot has been queued, so no
        /// order event is queued ahead of the baseline.
        /// </summary>
        private bool _startupBaselineEstablished;

        /// <summary>
        /// Rejects a null account or access factory, an empty listing id and a blank version; with
        /// no filter given, one derived from the source type is used, and the journal is created
        /// with a SHA-256 identity of account, source type and filter.
        /// </summary>
        public MarketplaceAgentPublisher(
            Account account,
            Guid listingPublicId,
            string listingVersion,
            MarketplaceAgentSourceType sourceType,
            Func<CancellationToken, Task<MarketplacePublisherAccessDescriptor>> accessFactory,
            MarketplaceOrderSourceFilter? sourceFilter = null)
        {
            _account = account ?? throw new ArgumentNullException(nameof(account));
            _listingPublicId = listingPublicId == Guid.Empty
                ? throw new ArgumentException("A listing id is required.", nameof(listingPublicId))
                : listingPublicId;
            _listingVersion = string.IsNullOrWhiteSpace(listingVersion)
                ? throw new ArgumentException("A listing version is required.", nameof(listingVersion))
                : listingVersion;
            _sourceType = sourceType;
            _sourceFilter = sourceFilter ?? MarketplaceOrderSourceFilter.ForSourceType(sourceType);
            _accessFactory = accessFactory ?? throw new ArgumentNullException(nameof(accessFactory));
            _journal = new MarketplacePublisherJournal(
                listingPublicId,
                listingVersion,
                CreateSourceIdentityHash(account, sourceType, _sourceFilter),
                null);
        }

        public Guid PublisherSessionPublicId => _publisherSessionPublicId;
        public Guid SourceGenerationPublicId => _journal.SourceGenerationPublicId;
        public event EventHandler<string>? StatusChanged;

        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            // One running session at a time; _stopping is set back to null by StopAsync and by a
            // failed start.
            if (_stopping is not null)
                throw new InvalidOperationException("The publisher is already running.");
            _sourceFilter.Validate(_sourceType);
            // The flat check runs before the manual lease is taken and again under the lock just
            // before the baseline snapshot.
            TradeCopier.TradeOriginAccountRegistry.EnsurePublisherStartsFlat(_account);
            if (_sourceType == MarketplaceAgentSourceType.ManualTrader)
                _manualAccountLeaseId = TradeCopier.TradeOriginAccountRegistry.AcquireManualPublisher(_account);
            try
            {
                var descriptor = await _accessFactory(cancellationToken).ConfigureAwait(false);
                // The lease must match this listing id and version and be unexpired, otherwise
                // start fails and the manual lease is released.
                _access = ValidatePublisherAccessDescriptor(
                    descriptor,
                    _listingPublicId,
                    _listingVersion,
                    DateTimeOffset.UtcNow);
                _stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _isStopping = false;
                // A previous stop completes the outbox writer, so each start uses a fresh outbox.
                // Anything left undelivered in the old one is still pending in the journal.
                _outbox = Channel.CreateUnbounded<MarketplaceAgentEventBatch>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
                // Stale heartbeat snapshots are dropped from the journal first, then the remaining
                // pending batches are re-queued ahead of anything this session produces.
                _journal.RemoveReplaceableHeartbeatSnapshots();
                foreach (var batch in _journal.Pending)
                    await _outbox.Writer.WriteAsync(batch, cancellationToken).ConfigureAwait(false);
                // Subscribing and capturing the baseline in one lock hold means a change raised
                // meanwhile waits on the lock in OnOrdersChanged and only proceeds after the
                // baseline flag is set, so no change falls between snapshot and subscription.
                lock (_gate)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    _startupBaselineEstablished = false;
                    _account.OnOrdersChanged += OnOrdersChanged;
                    try
                    {
                        // Rechecked because the account could have changed while the access
                        // descriptor was awaited.
                        TradeCopier.TradeOriginAccountRegistry.EnsurePublisherStartsFlat(_account);
                        // With requireFlatAccount true, the snapshot throws if any tracked working
                        // order or non-zero net position exists, and the catch below undoes the
                        // subscription.
                        QueueSnapshotLocked(
                            MarketplacePublisherRunState.Running,
                            true,
                            "Publisher is online",
                            cancellationToken,
                            true);
                        _startupBaselineEstablished = true;
                    }
                    catch
                    {
                        _startupBaselineEstablished = false;
                        _account.OnOrdersChanged -= OnOrdersChanged;
                        throw;
                    }
                }
                // Both loops share the linked token, so cancelling the token passed to StartAsync
                // also stops them later.
                _worker = Task.Run(() => PublishLoopAsync(_stopping.Token));
                _heartbeatWorker = Task.Run(() => HeartbeatLoopAsync(_stopping.Token));
                OnStatus("Publishing broker-accepted orders");
            }
            catch
            {
                // Removing a handler that was never added has no effect, so this cleanup runs the
                // same whichever step failed.
                _account.OnOrdersChanged -= OnOrdersChanged;
                _stopping?.Cancel();
                _stopping?.Dispose();
                _stopping = null;
                ReleaseManualAccountLease();
                throw;
            }
        }
        private void OnOrdersChanged(object? sender, OrderChangeEventArgs args)
        {
            // A null _stopping compares as not false, so events arriving while not running are
            // ignored, as are those after cancellation.
            if (_stopping?.IsCancellationRequested != false || args?.Orders is null)
                return;
            foreach (var order in args.Orders)
            {
                if (!_sourceFilter.Includes(order))
                    continue;
                // The lock is taken per order; the return below drops the rest of this
                // notification's orders once stopping has begun.
                lock (_gate)
                {
                    if (!_startupBaselineEstablished || _isStopping || _stopping?.IsCancellationRequested != false)
                        return;
                    var batch = CreateEventBatch(order, args.ChangeAction);
                    // TryWrite on the unbounded channel fails only after StopAsync completed the
                    // writer; the batch has already been handed to the journal by
                    // CreateEventBatch.
                    if (batch is not null && !_outbox.Writer.TryWrite(batch))
                        OnStatus("Publisher queue is full; order event remains in the durable journal");
                }
            }
        }
        /// <summary>
        /// Turns one order change into at most one event batch, or null when nothing should be
        /// published; the caller already holds _gate, so this lock re-enters.
        /// </summary>
        private MarketplaceAgentEventBatch? CreateEventBatch(Order order, OrderChangeAction action)
        {
            lock (_gate)
            {
                if (order?.Instrument is null)
                    return null;
                var sourceOrderId = ResolveOrderId(order);
                if (string.IsNullOrWhiteSpace(sourceOrderId))
                    return null;
                var now = DateTimeOffset.UtcNow;
                _orders.TryGetValue(sourceOrderId, out var previous);
                MarketplaceAgentOrderEventType? eventType = null;
                var fingerprint = Fingerprint(order);
                // A final state with the same fingerprint as the last published final state is a
                // duplicate notification and is skipped.
                if (IsFinalLifecycleState(order.OrderState)
                    && _terminalFingerprints.TryGetValue(sourceOrderId, out var terminalFingerprint)
                    && string.Equals(terminalFingerprint, fingerprint, StringComparison.Ordinal))
                    return null;
                // Filled and PartFilled publish only when filled quantity or fingerprint changed;
                // the PartFilled branch is reached before IsWorking, which also matches
                // PartFilled.
                if (order.OrderState == OrderState.Filled)
                {
                    if (previous?.LastFilledQuantity == order.FilledQuantity
                        && string.Equals(previous.Fingerprint, fingerprint, StringComparison.Ordinal))
                        return null;
                    eventType = MarketplaceAgentOrderEventType.Fill;
                }
                else if (order.OrderState == OrderState.PartFilled)
                {
                    if (previous?.LastFilledQuantity == order.FilledQuantity
                        && string.Equals(previous.Fingerprint, fingerprint, StringComparison.Ordinal))
                        return null;
                    eventType = MarketplaceAgentOrderEventType.PartialFill;
                }
                else if (order.OrderState == OrderState.Rejected)
                {
                    eventType = MarketplaceAgentOrderEventType.Reject;
                }
                else if (order.OrderState == OrderState.Expired)
                {
                    eventType = MarketplaceAgentOrderEventType.Expire;
                }
                else if (IsWorking(order.OrderState))
                    eventType = previous is null
                        ? MarketplaceAgentOrderEventType.Submit
                        : (!string.Equals(previous.Fingerprint, fingerprint, StringComparison.Ordinal)
                            ? MarketplaceAgentOrderEventType.Change
                            : null);
                else if (action == OrderChangeAction.Remove || IsTerminal(order.OrderState))
                {
                    // A Cancelled state or a removal becomes Cancel only for an order published
                    // before; unseen orders produce nothing, and Rejected and Expired never get
                    // here because the branches above catch them.
                    if (previous is not null)
                        eventType = MarketplaceAgentOrderEventType.Cancel;
                }
                if (eventType is null)
                    return null;
                // Quantity must be finite, positive and at most one billion, and filled quantity
                // finite, before either is converted to decimal.
                if (!double.IsFinite(order.Quantity) || order.Quantity <= 0 || order.Quantity > 1_000_000_000 || !double.IsFinite(order.FilledQuantity))
                {
                    OnStatus("Publisher ignored an order with an invalid broker quantity");
                    return null;
                }
                var quantity = Convert.ToDecimal(order.Quantity);
                // A Fill always reports the full quantity as filled; other types clamp the broker
                // value into 0..quantity, e.g. FilledQuantity 7 on quantity 5 becomes 5, and -1
                // becomes 0.
                var filled = eventType == MarketplaceAgentOrderEventType.Fill
                    ? quantity
                    : Math.Clamp(Convert.ToDecimal(order.FilledQuantity), 0M, quantity);
                // A partial fill must lie strictly between 0 and quantity with a positive price;
                // otherwise nothing is published and _orders is left unchanged, so a later
                // notification with full details can still produce the event.
                if (eventType == MarketplaceAgentOrderEventType.PartialFill
                    && (filled <= 0 || filled >= quantity || !double.IsFinite(order.FillPrice) || order.FillPrice <= 0))
                {
                    OnStatus("Publisher is waiting for complete broker details for a partial fill");
                    return null;
                }
                if (eventType == MarketplaceAgentOrderEventType.Fill
                    && (!double.IsFinite(order.FillPrice) || order.FillPrice <= 0))
                {
                    OnStatus("Publisher is waiting for complete broker details for a fill");
                    return null;
                }
                // Remaining quantity is sent only for Submit, Change, Fill and PartialFill;
                // quantity 5 with 2 filled gives FilledQuantity 2 and RemainingQuantity 3, while a
                // Fill gives 5 and 0.
                var includesFilledQuantity = eventType is MarketplaceAgentOrderEventType.Submit
                    or MarketplaceAgentOrderEventType.Change or MarketplaceAgentOrderEventType.Fill
                    or MarketplaceAgentOrderEventType.PartialFill;
                var filledQuantity = filled > 0 ? filled : (decimal?)null;
                var remainingQuantity = includesFilledQuantity ? Math.Max(0, quantity - filled) : (decimal?)null;
                // The journal supplies the sequence number through this callback and returns the
                // built batch.
                var batch = _journal.EnqueueNextOrderBatch(sequence => new MarketplaceAgentEventBatch
                {
                    BatchPublicId = Guid.NewGuid(),
                    ListingPublicId = _listingPublicId,
                    ListingVersion = _listingVersion,
                    SourceGenerationPublicId = SourceGenerationPublicId,
                    PublisherSessionPublicId = PublisherSessionPublicId,
                    SentAtUtc = now,
                    Events = new[]
                    {
                        new MarketplaceAgentOrderEvent
                        {
                            // Fill and PartialFill events carry RealGuid, or RealId as text, as
                            // the execution id; every event expires 30 seconds after it was
                            // observed.
                            EventPublicId = Guid.NewGuid(),
                            ListingPublicId = _listingPublicId,
                            ListingVersion = _listingVersion,
                            SourceGenerationPublicId = SourceGenerationPublicId,
                            PublisherSessionPublicId = PublisherSessionPublicId,
                            SourceType = _sourceType,
                            EventType = eventType.Value,
                            SourceOrderId = sourceOrderId,
                            SourceExecutionId = eventType is MarketplaceAgentOrderEventType.Fill
                                or MarketplaceAgentOrderEventType.PartialFill
                                ? order.RealGuid ?? order.RealId.ToString()
                                : null,
                            Instrument = ResolveInstrument(order),
                            Side = ToMarketplaceSide(order.OrderAction),
                            OrderType = ToMarketplaceOrderType(order.OrderType),
                            Quantity = quantity,
                            FilledQuantity = filledQuantity,
                            RemainingQuantity = remainingQuantity,
                            AverageFillPrice = order.FillPrice > 0 ? Convert.ToDecimal(order.FillPrice) : null,
                            LimitPrice = order.LimitPrice > 0 ? Convert.ToDecimal(order.LimitPrice) : null,
                            StopPrice = order.StopPrice > 0 ? Convert.ToDecimal(order.StopPrice) : null,
                            TimeInForce = order.TimeInForce,
                            OcoGroup = order.Oco,
                            ReduceOnly = IsReduceOnlyOrder(order),
                            StatusDetail = eventType is MarketplaceAgentOrderEventType.Reject
                                or MarketplaceAgentOrderEventType.Expire
                                ? order.OrderState.ToString()
                                : null,
                            Sequence = sequence,
                            ObservedAtUtc = now,
                            ExpiresAtUtc = now.AddSeconds(30)
                        }
                    }
                });
                // Final events take the order out of _orders and remember its fingerprint; any
                // other event records the new state and clears an earlier final fingerprint, so a
                // reused id can publish again.
                if (eventType is MarketplaceAgentOrderEventType.Fill or MarketplaceAgentOrderEventType.Cancel
                    or MarketplaceAgentOrderEventType.Reject or MarketplaceAgentOrderEventType.Expire)
                {
                    _orders.Remove(sourceOrderId);
                    _terminalFingerprints[sourceOrderId] = fingerprint;
                    // One entry is removed once the map passes 10,000, keeping it at that size.
                    if (_terminalFingerprints.Count > 10_000)
                        _terminalFingerprints.Remove(_terminalFingerprints.Keys.First());
                }
                else
                {
                    _terminalFingerprints.Remove(sourceOrderId);
                    _orders[sourceOrderId] = new PublishedOrderState(fingerprint, order.FilledQuantity);
                }
                return batch;
            }
        }
        /// <summary>
        /// Runs synchronously under the lock and returns a completed task; the flat-account check
        /// is not applied on this path.
        /// </summary>
        private Task QueueSnapshotAsync(MarketplacePublisherRunState state, bool canAcceptEntries, string detail, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_gate)
                QueueSnapshotLocked(state, canAcceptEntries, detail, cancellationToken, false);
            return Task.CompletedTask;
        }
        /// <summary>
        /// Both callers hold _gate; builds a full snapshot of tracked working orders and net
        /// positions, journals it and writes it to the outbox.
        /// </summary>
        private void QueueSnapshotLocked(MarketplacePublisherRunState state, bool canAcceptEntries, string detail, CancellationToken cancellationToken, bool requireFlatAccount)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only working orders that pass the source filter and have both an order id and an
            // instrument are listed, which is why the null-forgiving operators hold.
            var orders = _account.GetOrdersSnapshot().Where(order => TrackedWorkingOrder(order)).Select(order => new MarketplaceAgentWorkingOrder
            {
                SourceOrderId = ResolveOrderId(order)!, Instrument = ResolveInstrument(order)!,
                Side = ToMarketplaceSide(order.OrderAction), OrderType = ToMarketplaceOrderType(order.OrderType),
                Quantity = Convert.ToDecimal(order.Quantity), FilledQuantity = Convert.ToDecimal(Math.Max(0, order.FilledQuantity)),
                LimitPrice = order.LimitPrice > 0 ? Convert.ToDecimal(order.LimitPrice) : null,
                StopPrice = order.StopPrice > 0 ? Convert.ToDecimal(order.StopPrice) : null,
                TimeInForce = order.TimeInForce, OcoGroup = order.Oco
            }).ToArray();
            // Positions are netted per instrument case-insensitively: long counts positive, short
            // negative, anything else zero; long 3 and short 1 on the same symbol give
            // SignedQuantity 2 under the first spelling seen.
            var positions = _account.GetPositionsSnapshot()
                .Where(position => TrackedPosition(position))
                .Select(position => new
                {
                    Instrument = position.Instrument.Symbol ?? position.Instrument.LocalSymbol ?? position.Instrument.DpId,
                    Signed = Convert.ToDecimal(position.MarketPosition == MarketPosition.Short
                        ? -Math.Abs(position.Quantity)
                        : position.MarketPosition == MarketPosition.Long ? Math.Abs(position.Quantity) : 0)
                })
                .Where(position => !string.IsNullOrWhiteSpace(position.Instrument))
                .GroupBy(position => position.Instrument, StringComparer.OrdinalIgnoreCase)
                .Select(group => new MarketplaceAgentNetPosition { Instrument = group.Key, SignedQuantity = group.Sum(position => position.Signed) })
                .ToArray();
            // The 1e-8 tolerance ignores tiny decimal residue when deciding whether the account is
            // flat.
            if (requireFlatAccount && (orders.Length > 0 || positions.Any(position => Math.Abs(position.SignedQuantity) > 0.00000001M)))
                throw new InvalidOperationException("The publisher account changed during startup. It must remain flat with no working orders until the authoritative Marketplace baseline is captured.");
            var observedAt = DateTimeOffset.UtcNow;
            var publisherStatus = CreatePublisherStatus(state, canAcceptEntries, detail, observedAt);
            // ThroughSequence carries the journal's last order sequence, tying the snapshot to the
            // order events issued before it.
            var batch = new MarketplaceAgentEventBatch
            {
                BatchPublicId = Guid.NewGuid(), ListingPublicId = _listingPublicId, ListingVersion = _listingVersion,
                SourceGenerationPublicId = SourceGenerationPublicId, PublisherSessionPublicId = PublisherSessionPublicId,
                SentAtUtc = observedAt,
                Snapshot = new MarketplaceAgentOrderSnapshot
                {
                    ListingPublicId = _listingPublicId, ListingVersion = _listingVersion, SourceGenerationPublicId = SourceGenerationPublicId,
                    PublisherSessionPublicId = PublisherSessionPublicId, ThroughSequence = _journal.LastSequence, ObservedAtUtc = observedAt,
                    WorkingOrders = orders, Positions = positions, PublisherStatus = publisherStatus
                },
                PublisherStatus = publisherStatus
            };
            // Journaled first, so when the outbox writer is already completed the snapshot is
            // still in the journal as the exception is thrown.
            _journal.Enqueue(batch);
            if (!_outbox.Writer.TryWrite(batch))
                throw new InvalidOperationException("The publisher snapshot remains durable but could not enter the outbound queue.");
        }
        /// <summary>
        /// Uses the current UTC time when no observation time is given.
        /// </summary>
        private MarketplacePublisherStatus CreatePublisherStatus(MarketplacePublisherRunState state, bool canAcceptEntries, string detail, DateTimeOffset? observedAtUtc = null) => new()
        {
            ListingPublicId = _listingPublicId, ListingVersion = _listingVersion, SourceGenerationPublicId = SourceGenerationPublicId,
            PublisherSessionPublicId = PublisherSessionPublicId, State = state, CanAcceptEntries = canAcceptEntries, Detail = detail,
            ObservedAtUtc = observedAtUtc ?? DateTimeOffset.UtcNow
        };
        /// <summary>
        /// Runs until cancelled or stopping; because of the 15-second delay, _isStopping may be
        /// noticed only after the current wait ends or the token is cancelled.
        /// </summary>
        private async Task HeartbeatLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && !_isStopping)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
                    // No heartbeat is queued while a snapshot is still pending in the journal, so
                    // unsent heartbeats do not pile up behind an unreachable relay.
                    if (_isStopping || _journal.HasPendingSnapshot)
                        continue;
                    await QueueSnapshotAsync(MarketplacePublisherRunState.Running, true, "Publisher is online", cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
                catch (Exception exception) { OnStatus("Publisher heartbeat retry: " + exception.Message); }
            }
        }
        /// <summary>
        /// Sole reader of the outbox; each batch is retried until the relay accepts it, so later
        /// batches wait and sends keep queue order.
        /// </summary>
        private async Task PublishLoopAsync(CancellationToken cancellationToken)
        {
            await foreach (var batch in _outbox.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // Backoff restarts at 250 ms for each batch and doubles after each failure up to
                // 10 s: 0.25, 0.5, 1, 2, 4, 8, then 10.
                var delay = TimeSpan.FromMilliseconds(250);
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Refreshes the lease when absent or expiring within one minute; an
                        // invalid descriptor throws into the retry path below.
                        if (_access is null || _access.ExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(1))
                        {
                            var descriptor = await _accessFactory(cancellationToken).ConfigureAwait(false);
                            _access = ValidatePublisherAccessDescriptor(
                                descriptor,
                                _listingPublicId,
                                _listingVersion,
                                DateTimeOffset.UtcNow);
                        }
                        using var request = new HttpRequestMessage(HttpMethod.Post, _access.RelayIngestUrl);
                        request.Content = JsonContent.Create(batch);
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _access.AccessToken);
                        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                        // Auth failures drop the lease and loop again without delay, so the next
                        // attempt fetches a new descriptor.
                        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                        {
                            _access = null;
                            continue;
                        }
                        response.EnsureSuccessStatusCode();
                        // The batch is acknowledged in the journal only after a success status,
                        // and only then does the loop move to the next batch.
                        _journal.Acknowledge(batch.BatchPublicId);
                        break;
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
                    catch (Exception exception)
                    {
                        OnStatus("Relay retry: " + exception.Message);
                        // A cancellation during this delay is not caught here and propagates out,
                        // ending the loop.
                        await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                        delay = TimeSpan.FromSeconds(Math.Min(10, delay.TotalSeconds * 2));
                    }
                }
            }
        }
        /// <summary>
        /// Returns at once if not running.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken = default)
        {
            if (_stopping is null)
                return;
            _isStopping = true;
            // Taking the lock makes the unsubscribe wait for any handler mid-batch, so no order
            // event is queued after the stopping snapshot.
            lock (_gate)
            {
                _startupBaselineEstablished = false;
                _account.OnOrdersChanged -= OnOrdersChanged;
            }
            try
            {
                // Queued before the writer completes, so the stopping snapshot is the last batch
                // the publish loop reads.
                await QueueSnapshotAsync(MarketplacePublisherRunState.Stopping, false, "Publisher was stopped locally", cancellationToken).ConfigureAwait(false);
                // Completing the writer lets ReadAllAsync finish once the queue is drained, so the
                // worker can exit on its own.
                _outbox.Writer.TryComplete();
                // Waits are capped at 2 s for the heartbeat and 5 s for the worker; a timeout is
                // ignored and the finally block cancels both loops, and batches not yet
                // acknowledged stay pending in the journal.
                if (_heartbeatWorker is not null)
                    try { await _heartbeatWorker.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false); }
                    catch (TimeoutException) { }
                    catch (OperationCanceledException) when (_stopping.IsCancellationRequested) { }
                if (_worker is not null)
                {
                    try { await _worker.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false); }
                    catch (TimeoutException) { }
                    catch (OperationCanceledException) when (_stopping.IsCancellationRequested) { }
                }
            }
            finally
            {
                // Runs even when queuing the stopping snapshot throws, so the publisher returns to
                // the not-running state and the manual lease is released.
                _stopping.Cancel();
                _stopping.Dispose();
                _stopping = null;
                ReleaseManualAccountLease();
                OnStatus("Marketplace publisher stopped");
            }
        }
        /// <summary>
        /// Stops the publisher, which does nothing if it is not running, then disposes the
        /// HttpClient.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await StopAsync().ConfigureAwait(false);
            _http.Dispose();
        }
        private void OnStatus(string value) => StatusChanged?.Invoke(this, value);

        /// <summary>
        /// Requires the same non-empty listing id and exact version, a token of at most 16,384
        /// characters that is not blank and has no whitespace, an expiry after nowUtc, and an
        /// absolute URL with no user info or fragment; HTTPS is required except plain HTTP to a
        /// loopback host, and any failure throws InvalidDataException.
        /// </summary>
        internal static MarketplacePublisherAccessDescriptor ValidatePublisherAccessDescriptor(
            MarketplacePublisherAccessDescriptor descriptor,
            Guid expectedListingPublicId,
            string expectedListingVersion,
            DateTimeOffset nowUtc)
        {
            ArgumentNullException.ThrowIfNull(descriptor);
            if (expectedListingPublicId == Guid.Empty
                || descriptor.ListingPublicId != expectedListingPublicId
                || !string.Equals(descriptor.ListingVersion, expectedListingVersion, StringComparison.Ordinal))
                throw new InvalidDataException("The Marketplace publisher lease does not match the selected listing version.");
            if (string.IsNullOrWhiteSpace(descriptor.AccessToken)
                || descriptor.AccessToken.Length > 16384
                || descriptor.AccessToken.Any(char.IsWhiteSpace)
                || descriptor.ExpiresAtUtc <= nowUtc)
                throw new InvalidDataException("The Marketplace returned an invalid publisher relay access token.");
            var uri = descriptor.RelayIngestUrl;
            if (uri is null
                || !uri.IsAbsoluteUri
                || !string.IsNullOrEmpty(uri.UserInfo)
                || !string.IsNullOrEmpty(uri.Fragment)
                || (uri.Scheme != Uri.UriSchemeHttps
                    && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
                throw new InvalidDataException("The Marketplace returned an invalid publisher relay endpoint.");
            return descriptor;
        }

        /// <summary>
        /// Resets the id to Guid.Empty after release, so a second call passes the empty id.
        /// </summary>
        private void ReleaseManualAccountLease()
        {
            TradeCopier.TradeOriginAccountRegistry.ReleaseManualPublisher(
                _account,
                _manualAccountLeaseId);
            _manualAccountLeaseId = Guid.Empty;
        }

        /// <summary>
        /// Joins six fields with newlines: numeric source type, connection id, external account id
        /// (or the trimmed local id when that is blank), provider scope key, strategy owner id and
        /// enabled strategy; missing values become empty strings, and the UTF-8 bytes are hashed
        /// with SHA-256 into 64 lowercase hex characters.
        /// </summary>
        internal static string CreateSourceIdentityHash(
            Account account,
            MarketplaceAgentSourceType sourceType,
            MarketplaceOrderSourceFilter sourceFilter)
        {
            ArgumentNullException.ThrowIfNull(account);
            ArgumentNullException.ThrowIfNull(sourceFilter);
            var accountIdentity = string.IsNullOrWhiteSpace(account.ExternalAccountId)
                ? account.LocalId?.Trim() ?? string.Empty
                : account.ExternalAccountId.Trim();
            var identity = string.Join(
                "\n",
                ((int)sourceType).ToString(CultureInfo.InvariantCulture),
                account.Connection?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                accountIdentity,
                account.ProviderScopeKey?.Trim() ?? string.Empty,
                sourceFilter.StrategyOwnerId?.Trim() ?? string.Empty,
                sourceFilter.EnabledStrategyGui?.Trim() ?? string.Empty);
            return Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(identity)))
                .ToLowerInvariant();
        }
        /// <summary>
        /// Prefers Guid, then RealGuid, then RealId as text when positive; null when none is
        /// available.
        /// </summary>
        private static string? ResolveOrderId(Order order) => order.Guid ?? order.RealGuid ?? (order.RealId > 0 ? order.RealId.ToString() : null);
        /// <summary>
        /// Symbol first, then local symbol, then DpId.
        /// </summary>
        private static string? ResolveInstrument(Order order) => order.Instrument.Symbol ?? order.Instrument.LocalSymbol ?? order.Instrument.DpId;
        /// <summary>
        /// A close or closing disposition wins, then open or opening, compared case-insensitively;
        /// otherwise Sell and BuyToCover count as reduce-only, so Sell with disposition "open"
        /// gives false and Buy with "close" gives true.
        /// </summary>
        internal static bool IsReduceOnlyOrder(Order? order)
        {
            if (order is null)
                return false;
            if (string.Equals(order.PositionDisposition, "closing", StringComparison.OrdinalIgnoreCase)
                || string.Equals(order.PositionDisposition, "close", StringComparison.OrdinalIgnoreCase))
                return true;
            if (string.Equals(order.PositionDisposition, "opening", StringComparison.OrdinalIgnoreCase)
                || string.Equals(order.PositionDisposition, "open", StringComparison.OrdinalIgnoreCase))
                return false;
            return order.OrderAction is GalteVan.Core.Enums.OrderAction.Sell
                or GalteVan.Core.Enums.OrderAction.BuyToCover;
        }
        /// <summary>
        /// Any change to state, quantities, prices, action, type, time in force or OCO group yields
        /// a different string, which is how repeat notifications with no change are recognised.
        /// </summary>
        private static string Fingerprint(Order order) => string.Join("|", order.OrderState, order.Quantity, order.FilledQuantity,
            order.LimitPrice, order.StopPrice, order.OrderAction, order.OrderType, order.TimeInForce, order.Oco);
        /// <summary>
        /// PartFilled counts as working, so partially filled orders appear in snapshots.
        /// </summary>
        private static bool IsWorking(GalteVan.Core.Enums.OrderState state) => state is GalteVan.Core.Enums.OrderState.Submitted
            or GalteVan.Core.Enums.OrderState.Accepted or GalteVan.Core.Enums.OrderState.Working
            or GalteVan.Core.Enums.OrderState.PartFilled or GalteVan.Core.Enums.OrderState.ChangePending
            or GalteVan.Core.Enums.OrderState.ChangeSubmitted or GalteVan.Core.Enums.OrderState.TriggerPending
            or GalteVan.Core.Enums.OrderState.AcceptedByRisk;
        private static bool IsTerminal(GalteVan.Core.Enums.OrderState state) => state is GalteVan.Core.Enums.OrderState.Cancelled
            or GalteVan.Core.Enums.OrderState.Rejected or GalteVan.Core.Enums.OrderState.Expired;
        /// <summary>
        /// Filled plus the three terminal states; used to skip duplicate final notifications.
        /// </summary>
        private static bool IsFinalLifecycleState(GalteVan.Core.Enums.OrderState state) =>
            state == GalteVan.Core.Enums.OrderState.Filled || IsTerminal(state);
        /// <summary>
        /// Any other action throws, which aborts the event batch or snapshot being built.
        /// </summary>
        private static MarketplaceAgentOrderSide ToMarketplaceSide(GalteVan.Core.Enums.OrderAction action) => action switch
        {
            GalteVan.Core.Enums.OrderAction.Buy => MarketplaceAgentOrderSide.Buy,
            GalteVan.Core.Enums.OrderAction.Sell => MarketplaceAgentOrderSide.Sell,
            GalteVan.Core.Enums.OrderAction.SellShort => MarketplaceAgentOrderSide.SellShort,
            GalteVan.Core.Enums.OrderAction.BuyToCover => MarketplaceAgentOrderSide.BuyToCover,
            _ => throw new InvalidOperationException($"Unsupported order action {action}.")
        };
        /// <summary>
        /// Any other order type throws, which aborts the event batch or snapshot being built.
        /// </summary>
        private static MarketplaceAgentOrderType ToMarketplaceOrderType(GalteVan.Core.Enums.OrderType type) => type switch
        {
            GalteVan.Core.Enums.OrderType.Market => MarketplaceAgentOrderType.Market,
            GalteVan.Core.Enums.OrderType.Limit => MarketplaceAgentOrderType.Limit,
            GalteVan.Core.Enums.OrderType.StopMarket => MarketplaceAgentOrderType.StopMarket,
            GalteVan.Core.Enums.OrderType.StopLimit => MarketplaceAgentOrderType.StopLimit,
            _ => throw new InvalidOperationException($"Unsupported order type {type}.")
        };

        /// <summary>
        /// Selects the working orders listed in snapshots, so the order id and instrument resolved
        /// afterwards are non-blank.
        /// </summary>
        private bool TrackedWorkingOrder(Order order) => order?.Instrument is not null
            && _sourceFilter.Includes(order)
            && !string.IsNullOrWhiteSpace(ResolveOrderId(order))
            && !string.IsNullOrWhiteSpace(ResolveInstrument(order))
            && IsWorking(order.OrderState);

        /// <summary>
        /// A position needs an instrument and must pass the source filter; blank symbols are
        /// dropped later during netting.
        /// </summary>
        private bool TrackedPosition(Position position) => position?.Instrument is not null
            && _sourceFilter.Includes(position);

        /// <summary>
        /// Last published fingerprint and broker filled quantity of an order that is still open.
        /// </summary>
        private sealed record PublishedOrderState(string Fingerprint, double LastFilledQuantity);
    }
}
