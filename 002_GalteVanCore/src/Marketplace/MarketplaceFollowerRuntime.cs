/*
 * StartAsync builds the trade copier engine, checks that the follower account is isolated, takes
 * the instrument lease, finds the account and its performance tracker, loads the checkpoint, and
 * fetches buyer access, then runs RunAsync on a worker. Each loop pass pulls commands, polls one
 * backfill page unless safety-stopped or faulted, and sends a heartbeat when one is due. Events
 * move from the backfill page through EntryRefusal and ToCopyOrder into the engine, and _mirrored
 * records which copies may still need cancelling. The worker and StopAsync share the flags and
 * _mirrored; StopAsync touches them only after the worker has ended.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using GalteVan.Core.Classes;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Core.Marketplace.Contracts;
using GalteVan.Core.Marketplace.Packages;
using GalteVan.Core.TradeCopier;
using GalteVan.Model.Model;

namespace GalteVan.Core.Marketplace;

/// <summary>
/// Follows one marketplace agent on one follower account. The publisher's relayed events are read
/// page by page from the buyer backfill, from the durable checkpoint on, and handed to the trade
/// copier's external source, scaled and capped by the buyer's effective risk; bot commands are
/// pulled and acknowledged, and heartbeats report the runtime and the agent's performance.
/// V1 rules: the follower account and instruments are leased to this runtime and must start flat,
/// entries are copied only once the publisher has been seen flat, signals older than the signal age
/// are not entered, a stale publisher blocks entries and then flattens, and stopping (here, on a
/// command, or on the publisher's side) flattens what the agent holds.
/// </summary>
public sealed class MarketplaceFollowerRuntime : IAsyncDisposable
{
    /// <summary>
    /// The delay follows every pass, including failed ones, so errors are retried at most once a
    /// second.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// This is the longest gap between heartbeats; _heartbeatDue makes one go out on the next pass
    /// instead.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Web defaults mean camelCase, case-insensitive property names for the backfill page.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly MarketplacePlatformClient _client;
    private readonly MarketplaceAgentLibraryItem _agent;
    private readonly MarketplacePortableRiskProfile _profile;
    private readonly MarketplaceEffectiveRisk _risk;
    private readonly string _followerAccountName;
    private readonly string _ownerId;
    /// <summary>
    /// This client is used only for backfill reads. Redirects are not followed, so the bearer token
    /// goes only to the URL named in the buyer access.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>Source orders handed to the copier that may still be working, by source order id.</summary>
    private readonly HashSet<string> _mirrored = new(StringComparer.Ordinal);
    /// <summary>
    /// Null before start and after Release; FlattenAsync and the state checks rely on that.
    /// </summary>
    private TradeCopierEngine? _engine;
    private MarketplaceFollowerCheckpoint? _checkpoint;
    private MarketplaceAgentPerformanceTracker? _tracker;
    private MarketplaceBuyerAccessDescriptor? _access;
    /// <summary>
    /// Guid.Empty whenever no lease is held.
    /// </summary>
    private Guid _leaseId;
    /// <summary>
    /// Non-null exactly while a worker exists. It blocks a second StartAsync and makes StopAsync a
    /// no-op otherwise.
    /// </summary>
    private CancellationTokenSource? _stopping;
    private Task? _worker;
    /// <summary>
    /// Kept only in memory, it starts at zero for each instance and only grows (Math.Max).
    /// </summary>
    private long _lastCommandSequence;
    /// <summary>
    /// When false, events still advance the checkpoint but are not copied, and the publisher and
    /// loss checks are skipped.
    /// </summary>
    private bool _desiredRunning = true;
    private bool _publisherFlatSeen;
    /// <summary>
    /// Starts true so the first loop pass sends a heartbeat.
    /// </summary>
    private bool _heartbeatDue = true;
    /// <summary>
    /// The ObservedAtUtc of the publisher stop already flattened for. Repeated snapshots of the
    /// same stop therefore flatten only once.
    /// </summary>
    private DateTimeOffset _handledPublisherStopAt;
    private string? _detail;

    public MarketplaceFollowerRuntime(
        MarketplacePlatformClient client,
        MarketplaceAgentLibraryItem agent,
        MarketplaceInstalledAgentPackage package,
        MarketplaceEffectiveRisk risk,
        string followerAccountName)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _agent = agent ?? throw new ArgumentNullException(nameof(agent));
        ArgumentNullException.ThrowIfNull(package);
        _risk = risk ?? throw new ArgumentNullException(nameof(risk));
        ArgumentException.ThrowIfNullOrWhiteSpace(followerAccountName);
        if (!agent.CanFollow)
            throw new InvalidOperationException("This entitlement does not include following the agent.");
        // The installed package must match both the listing id and its exact version string.
        if (package.Manifest.ListingPublicId != agent.ListingPublicId ||
            !string.Equals(package.Manifest.ListingVersion, agent.ListingVersion, StringComparison.Ordinal))
            throw new InvalidDataException("The installed agent package is for another listing version.");
        _profile = package.RiskProfile;
        _followerAccountName = followerAccountName.Trim();
        // Orders copied for the agent carry this owner, so its performance and its flatten see
        // only the agent's own fills on the account.
        _ownerId = "marketplace-" + agent.EntitlementPublicId.ToString("N");
    }

    public MarketplaceFollowerRuntimeState State { get; private set; } = MarketplaceFollowerRuntimeState.Stopped;

    public event EventHandler<string>? StatusChanged;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_stopping is not null)
            throw new InvalidOperationException("The marketplace follower is already running.");
        SetState(MarketplaceFollowerRuntimeState.Starting, "Starting");
        // A single copy of the instrument list is used for both the isolation check and the lease.
        var instruments = _profile.SupportedInstruments.ToList();
        try
        {
            _engine = new TradeCopierEngine(new TradeCopierConfiguration
            {
                Name = "Marketplace " + _agent.Title,
                FollowerAccountNames = new List<string> { _followerAccountName }
            });
            _engine.LogMessage += (_, message) => OnStatus(message);
            if (!_engine.InitializeExternalSource())
                throw new InvalidOperationException($"The follower account {_followerAccountName} cannot be used by the trade copier.");
            // Null means isolated; any text is the reason the account cannot be used.
            var isolation = _engine.ValidateExternalFollowerIsolation(_followerAccountName, instruments);
            if (isolation is not null)
                throw new InvalidOperationException(isolation);
            // The lease is taken only after isolation passes. A throw from any later step reaches
            // the catch, whose Release frees it again.
            _leaseId = MarketplaceFollowerInstrumentLease.Acquire(_followerAccountName, instruments);

            // The first active account whose display name or connection name matches, ignoring
            // case.
            var account = Session.Instance.Accounts.FirstOrDefault(item => item.IsActive &&
                    (string.Equals(item.TradingDisplayName, _followerAccountName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(item.Connection?.Name, _followerAccountName, StringComparison.OrdinalIgnoreCase)))
                ?? throw new InvalidOperationException($"The follower account {_followerAccountName} is not active.");
            _tracker = new MarketplaceAgentPerformanceTracker(account, _ownerId);
            // A fill or a position change of the agent is reported with the next poll.
            _tracker.Changed += (_, _) => _heartbeatDue = true;
            _checkpoint = new MarketplaceFollowerCheckpoint(_agent.ListingPublicId, _agent.ListingVersion, _followerAccountName);
            // Access is fetched and validated before the engine starts, so invalid access fails
            // the start itself.
            _access = await GetAccessAsync(cancellationToken).ConfigureAwait(false);

            _engine.Start();
            _desiredRunning = true;
            _publisherFlatSeen = false;
            SetState(MarketplaceFollowerRuntimeState.WaitingForPublisherFlat, "Waiting for the publisher to be flat");
            // _stopping is assigned last. If any earlier step throws, it stays null and StartAsync
            // can be called again. The linked token also lets the caller's token end the loop.
            _stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _worker = Task.Run(() => RunAsync(_stopping.Token));
        }
        catch (Exception exception)
        {
            // Release frees the engine, lease and tracker from a partial start before the
            // exception is rethrown.
            Release();
            SetState(MarketplaceFollowerRuntimeState.Faulted, exception.Message);
            throw;
        }
    }

    /// <summary>Stops following: what the agent holds is flattened (V1 flatten on stop) and a last heartbeat is sent.</summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_stopping is null)
            return;
        // Cancel, then wait for the worker, so the loop no longer touches _mirrored or the engine
        // while flattening. RunAsync breaks on cancellation, so the await normally completes
        // without throwing.
        _stopping.Cancel();
        try { await _worker!.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        try
        {
            // Flatten and the final heartbeat use the caller's token, not _stopping, which is
            // already cancelled.
            await FlattenAsync(cancellationToken).ConfigureAwait(false);
            SetState(MarketplaceFollowerRuntimeState.Stopped, "Follower stopped locally");
            // This is set after SetState so the final heartbeat reports Stopped as the desired
            // state.
            _desiredRunning = false;
            await SendHeartbeatAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // This runs even if flatten or the heartbeat throws, so the engine and lease are
            // always released and a new start is possible.
            _stopping.Dispose();
            _stopping = null;
            Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _http.Dispose();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // MinValue makes the first pass send a heartbeat at once.
        var nextHeartbeat = DateTimeOffset.MinValue;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await PullCommandsAsync(cancellationToken).ConfigureAwait(false);
                // Commands are still pulled while safety-stopped, so a Start command moves the
                // state back to WaitingForPublisherFlat and polling resumes.
                if (State is not (MarketplaceFollowerRuntimeState.SafetyStopped or MarketplaceFollowerRuntimeState.Faulted))
                    await PollAsync(cancellationToken).ConfigureAwait(false);
                if (_heartbeatDue || DateTimeOffset.UtcNow >= nextHeartbeat)
                {
                    await SendHeartbeatAsync(cancellationToken).ConfigureAwait(false);
                    nextHeartbeat = DateTimeOffset.UtcNow + HeartbeatInterval;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
            catch (Exception exception) { OnStatus("Marketplace follower retry: " + exception.Message); }

            try { await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Applies the bot commands after the last one processed: Start and Stop set the desired
    /// state; anything else is acknowledged as rejected.
    /// </summary>
    private async Task PullCommandsAsync(CancellationToken cancellationToken)
    {
        // Commands for other entitlements are ignored, and the rest run in ascending sequence
        // order.
        var commands = await _client.GetCommandsAsync(_lastCommandSequence, cancellationToken).ConfigureAwait(false);
        foreach (var command in commands.Where(item => item.EntitlementPublicId == _agent.EntitlementPublicId).OrderBy(item => item.Sequence))
        {
            // Each branch assigns detail, and only an unknown command changes the outcome.
            string outcome = "Applied", detail;
            if (string.Equals(command.Command, "Stop", StringComparison.OrdinalIgnoreCase))
            {
                _desiredRunning = false;
                await FlattenAsync(cancellationToken).ConfigureAwait(false);
                SetState(MarketplaceFollowerRuntimeState.Stopped, detail = "Stopped by command; the agent's positions were flattened");
            }
            else if (string.Equals(command.Command, "Start", StringComparison.OrdinalIgnoreCase))
            {
                _desiredRunning = true;
                // Start clears the flat flag, so copying resumes only after a fresh flat snapshot
                // is seen.
                _publisherFlatSeen = false;
                SetState(MarketplaceFollowerRuntimeState.WaitingForPublisherFlat, detail = "Started by command");
            }
            else
            {
                outcome = "Rejected";
                detail = $"Unknown command {command.Command}.";
            }

            // The sequence advances only after the acknowledgement succeeds. If the
            // acknowledgement throws, the same command is fetched and applied again on the next
            // pass.
            await _client.AcknowledgeCommandAsync(new MarketplaceCommandAcknowledgement(command.CommandPublicId, command.Sequence, outcome, detail), cancellationToken)
                .ConfigureAwait(false);
            _lastCommandSequence = Math.Max(_lastCommandSequence, command.Sequence);
            _heartbeatDue = true;
        }
    }

    private async Task PollAsync(CancellationToken cancellationToken)
    {
        var page = await ReadBackfillAsync(cancellationToken).ConfigureAwait(false);
        // A refused token (null page) or a page without a generation leaves the checkpoint
        // untouched for this pass.
        if (page is null || page.SourceGenerationPublicId == Guid.Empty)
            return;
        var checkpoint = _checkpoint!;
        if (page.GenerationChanged || checkpoint.SourceGenerationPublicId != page.SourceGenerationPublicId)
        {
            // A new source generation (the first follow, or the publisher's source or version
            // changed): nothing of an earlier one carries over, and following starts at its
            // latest snapshot.
            await CancelMirroredAsync(cancellationToken).ConfigureAwait(false);
            // Events up to the snapshot's sequence are then skipped below. For example, a snapshot
            // through 120 means only events 121 and later are considered; without a snapshot, all
            // events are.
            checkpoint.ReplaceGeneration(page.SourceGenerationPublicId, page.Snapshot?.ThroughSequence ?? 0);
            _publisherFlatSeen = false;
        }
        else if (page.Events.Count > 0 && page.EarliestAvailableSequence > checkpoint.LastSequence + 1)
        {
            await SafetyStopAsync("Marketplace events were lost before they could be copied.", cancellationToken).ConfigureAwait(false);
            return;
        }

        NotePublisherFlat(page.Snapshot);
        // A follower stopped by command is not safety-stopped by publisher staleness or the loss
        // limit.
        if (_desiredRunning)
        {
            await CheckPublisherAndLossAsync(page.Snapshot?.PublisherStatus, cancellationToken).ConfigureAwait(false);
            if (State == MarketplaceFollowerRuntimeState.SafetyStopped)
                return;
        }

        // Events at or below the checkpoint are skipped, so a page read twice is not applied
        // twice.
        foreach (var item in page.Events.Where(item => item.Sequence > checkpoint.LastSequence).OrderBy(item => item.Sequence))
        {
            // On a mismatch, the checkpoint does not advance past the bad event. The SafetyStopped
            // state then keeps RunAsync from polling again.
            if (item.SourceGenerationPublicId != page.SourceGenerationPublicId || item.ListingPublicId != _agent.ListingPublicId ||
                !string.Equals(item.ListingVersion, _agent.ListingVersion, StringComparison.Ordinal))
            {
                await SafetyStopAsync("The marketplace relayed an event of another listing or source.", cancellationToken).ConfigureAwait(false);
                return;
            }

            // Events that are not copied still advance the checkpoint, so they are consumed and
            // never copied later.
            if (_desiredRunning && _publisherFlatSeen)
                await ApplyAsync(item, cancellationToken).ConfigureAwait(false);
            checkpoint.Advance(item.Sequence, page.SourceGenerationPublicId);
            // The check is repeated per event so following can start mid-page. For example, with a
            // flat snapshot through 50 and checkpoint 48, events 49 and 50 are skipped and event
            // 51 is copied.
            NotePublisherFlat(page.Snapshot);
        }
    }

    /// <summary>
    /// The publisher counts as flat when its snapshot at the checkpoint's sequence holds no
    /// working order and no position: events after it start from flat, so they may be copied.
    /// </summary>
    private void NotePublisherFlat(MarketplaceAgentOrderSnapshot? snapshot)
    {
        // An empty position list counts as flat. The publisher must also report Running.
        if (!_publisherFlatSeen && snapshot is not null && snapshot.ThroughSequence == _checkpoint!.LastSequence &&
            snapshot.WorkingOrders.Count == 0 && snapshot.Positions.All(item => item.SignedQuantity == 0m) &&
            snapshot.PublisherStatus?.State is MarketplacePublisherRunState.Running)
        {
            _publisherFlatSeen = true;
            if (_desiredRunning && State == MarketplaceFollowerRuntimeState.WaitingForPublisherFlat)
                SetState(MarketplaceFollowerRuntimeState.Running, "Following");
        }
    }

    private async Task CheckPublisherAndLossAsync(MarketplacePublisherStatus? status, CancellationToken cancellationToken)
    {
        // A limit of 0 or less disables this check. The comparison is inclusive: with a limit of
        // 500, a realized P&L of exactly -500 stops the follower.
        if (_risk.MaximumDailyLoss > 0m && _tracker!.Snapshot.DailyRealizedPnl <= -_risk.MaximumDailyLoss)
        {
            await SafetyStopAsync("The buyer's daily loss limit was reached.", cancellationToken).ConfigureAwait(false);
            return;
        }

        // Without a status, staleness cannot be judged, so only the loss check applies.
        if (status is null)
            return;
        // Age is measured from the publisher's observed time to the local UTC clock.
        var age = DateTimeOffset.UtcNow - status.ObservedAtUtc;
        if (status.State is MarketplacePublisherRunState.Stopping or MarketplacePublisherRunState.Stopped or MarketplacePublisherRunState.Error)
        {
            // The publisher stopped: the follower flattens once for that stop and waits for the
            // publisher to be flat again.
            if (status.ObservedAtUtc != _handledPublisherStopAt)
            {
                _handledPublisherStopAt = status.ObservedAtUtc;
                await FlattenAsync(cancellationToken).ConfigureAwait(false);
            }

            _publisherFlatSeen = false;
            SetState(MarketplaceFollowerRuntimeState.WaitingForPublisherFlat, "The publisher stopped; the agent's positions were flattened");
        }
        else if (age > TimeSpan.FromSeconds(_risk.PublisherFlattenSeconds))
            await SafetyStopAsync($"No publisher heartbeat for {age.TotalSeconds:0}s.", cancellationToken).ConfigureAwait(false);
        else if (age > TimeSpan.FromSeconds(_risk.PublisherEntryBlockSeconds) || !status.CanAcceptEntries)
            SetState(MarketplaceFollowerRuntimeState.EntryBlocked, "The publisher is stale or not accepting entries; new entries are blocked");
        else
            SetState(_publisherFlatSeen ? MarketplaceFollowerRuntimeState.Running : MarketplaceFollowerRuntimeState.WaitingForPublisherFlat,
                _publisherFlatSeen ? "Following" : "Waiting for the publisher to be flat");
    }

    private async Task ApplyAsync(MarketplaceAgentOrderEvent item, CancellationToken cancellationToken)
    {
        var engine = _engine!;
        switch (item.EventType)
        {
            case MarketplaceAgentOrderEventType.Submit:
                // A refused submit is only logged. Only an order the engine accepts is recorded in
                // _mirrored.
                if (EntryRefusal(item) is { } refusal)
                {
                    OnStatus($"Marketplace order {item.SourceOrderId} not copied: {refusal}");
                    return;
                }

                if (engine.EnqueueExternalOrder(ToCopyOrder(item)))
                    _mirrored.Add(item.SourceOrderId);
                break;
            case MarketplaceAgentOrderEventType.Change:
                // A change applies only to an order already copied. Only the order-quantity limit
                // is checked here; a larger change is dropped and the copy keeps its quantity.
                if (_mirrored.Contains(item.SourceOrderId) && ScaledQuantity(item) <= _risk.MaximumOrderQuantity)
                    engine.ChangeExternalOrder(ToCopyOrder(item));
                break;
            case MarketplaceAgentOrderEventType.Cancel:
            case MarketplaceAgentOrderEventType.Reject:
            case MarketplaceAgentOrderEventType.Expire:
                // Remove returns true only for orders this runtime copied, so nothing else on the
                // account is cancelled.
                if (_mirrored.Remove(item.SourceOrderId))
                    await engine.CancelExternalOrderAsync(item.SourceOrderId, cancellationToken).ConfigureAwait(false);
                break;
            // This case must come before the general Fill case. It is never added to _mirrored,
            // since the copy is a market order.
            case MarketplaceAgentOrderEventType.Fill when !_mirrored.Contains(item.SourceOrderId) && item.OrderType == MarketplaceAgentOrderType.Market:
                // A market order the publisher reported straight as filled is copied as a market order.
                if (EntryRefusal(item) is null)
                    engine.EnqueueExternalOrder(ToCopyOrder(item));
                break;
            case MarketplaceAgentOrderEventType.Fill:
                // Any fill drops the id from _mirrored, so a later Cancel event for that order no
                // longer cancels the copy.
                _mirrored.Remove(item.SourceOrderId);
                break;
        }
    }

    /// <summary>Why a new order may not be copied, or null when it may.</summary>
    private string? EntryRefusal(MarketplaceAgentOrderEvent item)
    {
        if (!_profile.SupportedInstruments.Contains(item.Instrument, StringComparer.Ordinal))
            return $"{item.Instrument} is not an instrument of the agent";
        if (!_profile.SupportedOrderTypes.Contains(item.OrderType))
            return $"{item.OrderType} orders are not supported by the agent";
        var quantity = ScaledQuantity(item);
        // The limit is applied to the scaled quantity. For example, 3 × multiplier 2 = 6 is
        // refused against a limit of 5.
        if (quantity > _risk.MaximumOrderQuantity)
            return $"{quantity} exceeds the order limit {_risk.MaximumOrderQuantity}";
        // Reduce-only orders skip the state, signal-age and position checks, so exits are still
        // copied while entries are blocked.
        if (item.ReduceOnly)
            return null;
        if (State != MarketplaceFollowerRuntimeState.Running)
            return "entries are blocked (" + State + ")";
        var now = DateTimeOffset.UtcNow;
        // Refused if past its expiry, or observed longer ago than the age limit. For example, with
        // a 5 s limit, a signal seen 7 s ago is refused.
        if (now > item.ExpiresAtUtc || now - item.ObservedAtUtc > TimeSpan.FromSeconds(_risk.MaximumSignalAgeSeconds))
            return "the signal is older than the allowed signal age";
        // An instrument the agent holds nothing in reads as 0.
        _tracker!.OwnedPositionQuantities.TryGetValue(item.Instrument, out var owned);
        // Buy and BuyToCover add to the position; Sell and SellShort subtract. For example, owned
        // 4 with a sell of 6 gives -2, which passes a limit of 2.
        var signed = item.Side is MarketplaceAgentOrderSide.Buy or MarketplaceAgentOrderSide.BuyToCover ? quantity : -quantity;
        if (Math.Abs(owned + signed) > _risk.MaximumAbsolutePosition)
            return $"the position would exceed the limit {_risk.MaximumAbsolutePosition}";
        return null;
    }

    /// <summary>
    /// Decimal multiplication with no rounding here. For example, 3 × 0.5 gives 1.5.
    /// </summary>
    private decimal ScaledQuantity(MarketplaceAgentOrderEvent item) => item.Quantity * _risk.QuantityMultiplier;

    /// <summary>
    /// A Fill event is copied as a market order with no limit or stop price. The operation key
    /// joins generation and order id, so the same order id in another generation is a separate
    /// operation.
    /// </summary>
    private CopyOrder ToCopyOrder(MarketplaceAgentOrderEvent item) =>
        new(_agent.Title, item.SourceOrderId, item.Instrument, item.Instrument, ToAction(item.Side),
            item.EventType == MarketplaceAgentOrderEventType.Fill ? OrderType.Market : ToOrderType(item.OrderType),
            (double)ScaledQuantity(item))
        {
            // The agent's instrument by its symbol, so the copier maps it to the follower's by symbol
            // and copies futures contracts one for one.
            Instrument = new Instrument { Symbol = item.Instrument },
            SourceExecutionId = item.SourceExecutionId,
            SourceOperationKey = item.SourceGenerationPublicId.ToString("N") + ":" + item.SourceOrderId,
            TargetStrategyOwnerId = _ownerId,
            TargetEnabledStrategyGui = _ownerId,
            TargetMaximumQuantity = (double)_risk.MaximumOrderQuantity,
            LimitPrice = item.EventType == MarketplaceAgentOrderEventType.Fill ? null : (double?)item.LimitPrice,
            StopPrice = item.EventType == MarketplaceAgentOrderEventType.Fill ? null : (double?)item.StopPrice,
            TimeInForce = item.TimeInForce,
            Oco = item.OcoGroup
        };

    /// <summary>
    /// Positions are flattened before the state changes, and SetState's heartbeat flag reports both
    /// together.
    /// </summary>
    private async Task SafetyStopAsync(string reason, CancellationToken cancellationToken)
    {
        await FlattenAsync(cancellationToken).ConfigureAwait(false);
        SetState(MarketplaceFollowerRuntimeState.SafetyStopped, reason + " The agent's positions were flattened.");
    }

    /// <summary>Cancels the copied working orders and closes the positions the agent owns on the follower.</summary>
    private async Task FlattenAsync(CancellationToken cancellationToken)
    {
        // This does nothing before start or after Release, when there is no engine or tracker.
        if (_engine is null || _tracker is null)
            return;
        await CancelMirroredAsync(cancellationToken).ConfigureAwait(false);
        // A partial failure is only reported; the runtime's state does not change because of it.
        if (!await _engine.FlattenOwnedFollowerPositionsAsync(_followerAccountName, _profile.SupportedInstruments.ToList(), _ownerId,
                _tracker.OwnedPositionQuantities, cancellationToken).ConfigureAwait(false))
            OnStatus("The agent's follower positions could not all be flattened.");
    }

    private async Task CancelMirroredAsync(CancellationToken cancellationToken)
    {
        // The loop iterates over a copy because it removes ids from the set. If a cancel throws,
        // the remaining ids stay in the set.
        foreach (var sourceOrderId in _mirrored.ToList())
        {
            await _engine!.CancelExternalOrderAsync(sourceOrderId, cancellationToken).ConfigureAwait(false);
            _mirrored.Remove(sourceOrderId);
        }
    }

    private async Task<MarketplaceAgentBackfillPage?> ReadBackfillAsync(CancellationToken cancellationToken)
    {
        // Access is fetched again after a 401/403 cleared it, or when the token expires within a
        // minute.
        _access ??= await GetAccessAsync(cancellationToken).ConfigureAwait(false);
        if (_access.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(1))
            _access = await GetAccessAsync(cancellationToken).ConfigureAwait(false);
        var checkpoint = _checkpoint!;
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_access.AgentOrderBackfillUrl +
            $"?sourceGeneration={checkpoint.SourceGenerationPublicId:D}&afterSequence={checkpoint.LastSequence}"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _access.AccessToken);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // 401 and 403 do not throw; the poll is skipped and access is fetched again on the next
        // one.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // The buyer access is fetched again on the next poll.
            _access = null;
            return null;
        }

        // Any other failure status throws into RunAsync's retry catch.
        response.EnsureSuccessStatusCode();
        var bytes = await MarketplacePlatformClient.ReadContentWithLimitAsync(response.Content, MarketplacePlatformClient.MaximumJsonResponseBytes,
            "The marketplace backfill page exceeds the supported size.", cancellationToken).ConfigureAwait(false);
        // A body of JSON null gives null, which PollAsync treats as nothing to do.
        return JsonSerializer.Deserialize<MarketplaceAgentBackfillPage>(bytes, JsonOptions);
    }

    private async Task<MarketplaceBuyerAccessDescriptor> GetAccessAsync(CancellationToken cancellationToken)
    {
        var access = await _client.GetBuyerAccessAsync(_agent.ListingPublicId, cancellationToken).ConfigureAwait(false);
        // The access must belong to the followed listing, entitlement and exact version.
        if (access.ListingPublicId != _agent.ListingPublicId || access.EntitlementPublicId != _agent.EntitlementPublicId ||
            !string.Equals(access.ListingVersion, _agent.ListingVersion, StringComparison.Ordinal))
            throw new InvalidDataException("The marketplace buyer access does not match the followed listing version.");
        var uri = access.AgentOrderBackfillUrl;
        // The token must be non-blank, contain no whitespace and not be expired. The URL must be
        // absolute and carry no user info, over HTTPS, or plain HTTP only to a loopback host.
        if (string.IsNullOrWhiteSpace(access.AccessToken) || access.AccessToken.Any(char.IsWhiteSpace) ||
            access.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow || uri is null || !uri.IsAbsoluteUri ||
            !string.IsNullOrEmpty(uri.UserInfo) || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new InvalidDataException("The marketplace returned invalid buyer access.");
        return access;
    }

    private async Task SendHeartbeatAsync(CancellationToken cancellationToken)
    {
        // With no tracker, for example after Release, telemetry is reported as disabled and the
        // P&L fields are null.
        var performance = _tracker?.Snapshot;
        await _client.SendHeartbeatAsync(new MarketplaceBotHeartbeat
        {
            EntitlementPublicId = _agent.EntitlementPublicId,
            DesiredState = _desiredRunning ? "Running" : "Stopped",
            ObservedState = State.ToString(),
            ListingVersion = _agent.ListingVersion,
            AccountAlias = _followerAccountName,
            Detail = _detail,
            LastCommandSequence = _lastCommandSequence,
            PerformanceTelemetryEnabled = performance is not null,
            AgentRealizedPnl = performance?.DailyRealizedPnl,
            AgentUnrealizedPnl = performance?.UnrealizedPnl,
            AgentPosition = performance?.PositionText
        }, cancellationToken).ConfigureAwait(false);
        // The flag is cleared only after a successful send, so a failed heartbeat stays due.
        _heartbeatDue = false;
    }

    private void Release()
    {
        // Release can run after a partial start, so each step here tolerates missing parts.
        _engine?.Dispose();
        _engine = null;
        MarketplaceFollowerInstrumentLease.Release(_leaseId);
        _leaseId = Guid.Empty;
        _tracker?.Dispose();
        _tracker = null;
        // This only clears the bookkeeping; no order is cancelled here.
        _mirrored.Clear();
    }

    private void SetState(MarketplaceFollowerRuntimeState state, string detail)
    {
        // Identical state and detail are ignored. CheckPublisherAndLossAsync sets the same state
        // on every poll, and only the first call raises a status and a heartbeat.
        if (State == state && string.Equals(_detail, detail, StringComparison.Ordinal))
            return;
        State = state;
        _detail = detail;
        _heartbeatDue = true;
        OnStatus(state + ": " + detail);
    }

    private void OnStatus(string value) => StatusChanged?.Invoke(this, value);

    private static OrderAction ToAction(MarketplaceAgentOrderSide side) => side switch
    {
        MarketplaceAgentOrderSide.Buy => OrderAction.Buy,
        MarketplaceAgentOrderSide.Sell => OrderAction.Sell,
        MarketplaceAgentOrderSide.SellShort => OrderAction.SellShort,
        MarketplaceAgentOrderSide.BuyToCover => OrderAction.BuyToCover,
        _ => throw new InvalidOperationException($"Unsupported order side {side}.")
    };

    private static OrderType ToOrderType(MarketplaceAgentOrderType type) => type switch
    {
        MarketplaceAgentOrderType.Market => OrderType.Market,
        MarketplaceAgentOrderType.Limit => OrderType.Limit,
        MarketplaceAgentOrderType.StopMarket => OrderType.StopMarket,
        MarketplaceAgentOrderType.StopLimit => OrderType.StopLimit,
        _ => throw new InvalidOperationException($"Unsupported order type {type}.")
    };
}
