/*
 * Selects which orders and positions belong to a marketplace publisher, and keeps a per-listing
 * journal on disk of event batches waiting to be published. The filter matches either manual
 * activity, which carries no strategy identifiers, or one strategy owner and instance. The journal
 * loads its JSON state once in the constructor, ties it to a listing version and source hash, and
 * guards every later read and write with one lock. Each change is written to disk before the call
 * returns. Order batches get consecutive sequence numbers, and pending batches leave the journal
 * only when acknowledged or pruned as superseded heartbeat snapshots.
 */
using GalteVan.Core.Market;
using GalteVan.Core.Marketplace.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GalteVan.Core.Marketplace
{
    /// <summary>
    /// A filter with both identifiers blank stands for manual trading; otherwise a blank identifier
    /// acts as a wildcard during matching.
    /// </summary>
    public sealed record MarketplaceOrderSourceFilter(
        string StrategyOwnerId,
        string EnabledStrategyGui)
    {
        public static MarketplaceOrderSourceFilter ForManualTrader()
        {
            return new(null, null);
        }

        internal static MarketplaceOrderSourceFilter ForSourceType(MarketplaceAgentSourceType sourceType)
        {
            return sourceType == MarketplaceAgentSourceType.ManualTrader
                ? ForManualTrader()
                : new(null, null);
        }

        public static MarketplaceOrderSourceFilter ForStrategy(
            string strategyOwnerId,
            string enabledStrategyGui = null)
        {
            return new(strategyOwnerId, enabledStrategyGui);
        }

        /// <summary>
        /// Only a defined enum value passes. Manual sources must leave both identifiers blank, and
        /// every other source must set both, so a validated automated filter never relies on the
        /// wildcard.
        /// </summary>
        public void Validate(MarketplaceAgentSourceType sourceType)
        {
            if (!Enum.IsDefined(sourceType))
                throw new InvalidOperationException($"Unsupported marketplace publisher source type {sourceType}.");
            if (sourceType == MarketplaceAgentSourceType.ManualTrader)
            {
                if (!string.IsNullOrWhiteSpace(StrategyOwnerId) || !string.IsNullOrWhiteSpace(EnabledStrategyGui))
                    throw new InvalidOperationException("A manual publisher cannot use strategy ownership identifiers.");
                return;
            }
            if (string.IsNullOrWhiteSpace(StrategyOwnerId) || string.IsNullOrWhiteSpace(EnabledStrategyGui))
                throw new InvalidOperationException("Select one exact local strategy instance before publishing an automated agent.");
        }

        public bool Includes(Order order)
        {
            if (order == null)
                return false;
            // A blank filter does not match everything: it accepts only orders that carry no
            // strategy identifiers at all, which keeps strategy-driven orders out of a manual
            // feed.
            if (string.IsNullOrWhiteSpace(StrategyOwnerId) && string.IsNullOrWhiteSpace(EnabledStrategyGui))
                return string.IsNullOrWhiteSpace(order.StrategyOwnerId) && string.IsNullOrWhiteSpace(order.EnabledStrategyGui);
            return Matches(order.StrategyOwnerId, order.EnabledStrategyGui);
        }

        public bool Includes(Position position)
        {
            if (position == null)
                return false;
            if (string.IsNullOrWhiteSpace(StrategyOwnerId) && string.IsNullOrWhiteSpace(EnabledStrategyGui))
                return string.IsNullOrWhiteSpace(position.StrategyOwnerId) && string.IsNullOrWhiteSpace(position.EnabledStrategyGui);
            return Matches(position.StrategyOwnerId, position.EnabledStrategyGui);
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison per field, where a blank filter field accepts any
        /// value. For example, owner "A" with a blank instance matches orders of owner "A" from any
        /// instance.
        /// </summary>
        private bool Matches(string strategyOwnerId, string enabledStrategyGui)
        {
            var ownerMatches = string.IsNullOrWhiteSpace(StrategyOwnerId)
                || string.Equals(StrategyOwnerId, strategyOwnerId, StringComparison.Ordinal);
            var instanceMatches = string.IsNullOrWhiteSpace(EnabledStrategyGui)
                || string.Equals(EnabledStrategyGui, enabledStrategyGui, StringComparison.Ordinal);
            return ownerMatches && instanceMatches;
        }
    }

    internal sealed class MarketplacePublisherJournal
    {
        /// <summary>
        /// Serialises access to _state and to the file, so sequence assignment and saving act as
        /// one step across threads.
        /// </summary>
        private readonly object _gate = new();
        private readonly string _path;
        private JournalState _state;

        /// <summary>
        /// A blank path puts the journal under local application data, named by the listing id, so
        /// each listing keeps its own file. Construction throws if the existing file cannot be read
        /// or if the source or version changed while batches were still pending.
        /// </summary>
        public MarketplacePublisherJournal(Guid listingPublicId, string listingVersion, string sourceIdentityHash, string path = null)
        {
            if (string.IsNullOrWhiteSpace(sourceIdentityHash))
                throw new ArgumentException("A publisher source identity is required.", nameof(sourceIdentityHash));
            if (string.IsNullOrWhiteSpace(path))
            {
                var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalteVan", "Marketplace", "Publisher");
                Directory.CreateDirectory(directory);
                _path = Path.Combine(directory, $"{listingPublicId:N}.json");
            }
            else
            {
                _path = path;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)) ?? throw new InvalidOperationException("The publisher journal path is invalid."));
            }
            _state = Load();
            InitializeGeneration(listingVersion, sourceIdentityHash);
        }

        public long LastSequence
        {
            get
            {
                lock (_gate)
                {
                    return _state.LastSequence;
                }
            }
        }

        public Guid SourceGenerationPublicId
        {
            get
            {
                lock (_gate)
                {
                    return _state.SourceGenerationPublicId;
                }
            }
        }

        public IReadOnlyList<MarketplaceAgentEventBatch> Pending
        {
            get
            {
                lock (_gate)
                {
                    // Returns a new list, so callers can enumerate it while other threads enqueue
                    // or acknowledge; the batch objects themselves are shared.
                    return [.. _state.Pending];
                }
            }
        }

        public bool HasPendingSnapshot
        {
            get
            {
                lock (_gate)
                {
                    return _state.Pending.Any(item => item.Snapshot != null);
                }
            }
        }

        /// <summary>
        /// The factory receives the next sequence, and the result must hold exactly one event
        /// carrying that sequence and the current generation id, with a batch id not already
        /// pending. For example, with LastSequence 41 the factory gets 42 and must return one event
        /// numbered 42. Sequences start at 1 in a fresh journal.
        /// </summary>
        public MarketplaceAgentEventBatch EnqueueNextOrderBatch(Func<long, MarketplaceAgentEventBatch> createBatch)
        {
            ArgumentNullException.ThrowIfNull(createBatch);
            lock (_gate)
            {
                var previousLastSequence = _state.LastSequence;
                // checked makes long.MaxValue overflow throw instead of wrapping to a negative
                // sequence.
                var sequence = checked(previousLastSequence + 1);
                var batch = createBatch(sequence)
                    ?? throw new InvalidOperationException("The publisher journal cannot persist an empty order batch.");
                if (batch.Events?.Count != 1 ||
                    batch.Events[0].Sequence != sequence ||
                    batch.SourceGenerationPublicId != _state.SourceGenerationPublicId ||
                    batch.Events[0].SourceGenerationPublicId != _state.SourceGenerationPublicId ||
                    _state.Pending.Any(item => item.BatchPublicId == batch.BatchPublicId))
                {
                    throw new InvalidOperationException("The publisher order batch does not match the next durable sequence.");
                }

                _state.LastSequence = sequence;
                _state.Pending.Add(batch);
                try
                {
                    Save();
                    return batch;
                }
                catch
                {
                    _state.Pending.Remove(batch);
                    _state.LastSequence = previousLastSequence;
                    throw;
                }
            }
        }

        /// <summary>
        /// A batch whose id is already pending is not added again, but the state is still saved.
        /// </summary>
        public void Enqueue(MarketplaceAgentEventBatch batch)
        {
            lock (_gate)
            {
                if (_state.Pending.All(item => item.BatchPublicId != batch.BatchPublicId))
                    _state.Pending.Add(batch);
                Save();
            }
        }

        /// <summary>
        /// Removes every pending batch with this id; an unknown id leaves the list unchanged but
        /// still writes the file.
        /// </summary>
        public void Acknowledge(Guid batchPublicId)
        {
            lock (_gate)
            {
                _state.Pending.RemoveAll(item => item.BatchPublicId == batchPublicId);
                Save();
            }
        }

        /// <summary>
        /// Keeps the newest replaceable heartbeat snapshot before the first order batch as a
        /// baseline and drops all others. For example, [H1, H2, O1, H3] keeps H2 and removes H1 and
        /// H3. With no order batch the index is -1, the loop never runs, and every replaceable
        /// snapshot goes.
        /// </summary>
        public void RemoveReplaceableHeartbeatSnapshots()
        {
            lock (_gate)
            {
                var firstOrderBatchIndex = _state.Pending.FindIndex(ContainsOrderEvents);
                MarketplaceAgentEventBatch retainedBaseline = null;
                for (var i = firstOrderBatchIndex - 1; i >= 0; i--)
                {
                    if (!IsReplaceableHeartbeatSnapshot(_state.Pending[i]))
                        continue;
                    retainedBaseline = _state.Pending[i];
                    break;
                }

                var removedCount = _state.Pending.RemoveAll(item => IsReplaceableHeartbeatSnapshot(item) && !ReferenceEquals(item, retainedBaseline));
                if (removedCount > 0)
                    Save();
            }
        }

        /// <summary>
        /// A missing file or JSON null gives an empty state. Any read or parse error throws, so a
        /// damaged journal can never restart sequences from zero.
        /// </summary>
        private JournalState Load()
        {
            try
            {
                return File.Exists(_path)
                    ? JsonSerializer.Deserialize<JournalState>(File.ReadAllText(_path)) ?? new JournalState()
                    : new JournalState();
            }
            catch
            {
                throw new InvalidOperationException("The marketplace publisher journal is unreadable. Publishing is blocked to prevent sequence loss.");
            }
        }

        /// <summary>
        /// Three cases. A state without a version adopts the given version and source and keeps any
        /// stored generation id. A matching version and source only fills a missing generation id.
        /// A mismatch with nothing pending starts a new state, whose new generation id resets
        /// LastSequence to 0.
        /// </summary>
        private void InitializeGeneration(string listingVersion, string sourceIdentityHash)
        {
            lock (_gate)
            {
                if (string.IsNullOrWhiteSpace(_state.ListingVersion))
                {
                    _state.ListingVersion = listingVersion;
                    _state.SourceIdentityHash = sourceIdentityHash;
                    _state.SourceGenerationPublicId = _state.SourceGenerationPublicId == Guid.Empty
                        ? Guid.NewGuid()
                        : _state.SourceGenerationPublicId;
                    NormalizeLegacyPending();
                    Save();
                    return;
                }
                var sameVersion = string.Equals(_state.ListingVersion, listingVersion, StringComparison.Ordinal);
                var sameSource = string.Equals(_state.SourceIdentityHash, sourceIdentityHash, StringComparison.Ordinal);
                if (sameVersion && sameSource)
                {
                    if (_state.SourceGenerationPublicId == Guid.Empty)
                    {
                        _state.SourceGenerationPublicId = Guid.NewGuid();
                        NormalizeLegacyPending();
                        Save();
                    }
                    return;
                }
                if (_state.Pending.Count > 0)
                    throw new InvalidOperationException("The previous marketplace listing source/version still has unpublished data. Reconnect and drain it before changing the publisher source or version.");
                _state = new JournalState
                {
                    ListingVersion = listingVersion,
                    SourceIdentityHash = sourceIdentityHash,
                    SourceGenerationPublicId = Guid.NewGuid()
                };
                Save();
            }
        }

        /// <summary>
        /// Builds copies with with-expressions that stamp the current generation id onto every
        /// pending batch, its events, its snapshot, the snapshot's status and the batch status, so
        /// batches stored before generations existed pass the generation checks.
        /// </summary>
        private void NormalizeLegacyPending()
        {
            _state.Pending = [.. _state.Pending.Select(batch => batch with
            {
                SourceGenerationPublicId = _state.SourceGenerationPublicId,
                Events = batch.Events == null ? null : [.. batch.Events.Select(item => item with
                {
                    SourceGenerationPublicId = _state.SourceGenerationPublicId
                })],
                Snapshot = batch.Snapshot == null ? null : batch.Snapshot with
                {
                    SourceGenerationPublicId = _state.SourceGenerationPublicId,
                    PublisherStatus = batch.Snapshot.PublisherStatus == null ? null : batch.Snapshot.PublisherStatus with
                    {
                        SourceGenerationPublicId = _state.SourceGenerationPublicId
                    }
                },
                PublisherStatus = batch.PublisherStatus == null ? null : batch.PublisherStatus with
                {
                    SourceGenerationPublicId = _state.SourceGenerationPublicId
                }
            })];
        }

        /// <summary>
        /// Writes to a temporary file and then moves it over the journal, so the journal file is
        /// replaced whole by each save.
        /// </summary>
        private void Save()
        {
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_state));
            File.Move(temp, _path, true);
        }

        /// <summary>
        /// A batch with no events whose batch status and snapshot status are both Running.
        /// </summary>
        private static bool IsReplaceableHeartbeatSnapshot(MarketplaceAgentEventBatch batch)
        {
            return batch.Events?.Count is null or 0
                && batch.Snapshot != null
                && batch.PublisherStatus?.State == MarketplacePublisherRunState.Running
                && batch.Snapshot.PublisherStatus?.State == MarketplacePublisherRunState.Running;
        }

        private static bool ContainsOrderEvents(MarketplaceAgentEventBatch batch)
        {
            return batch.Events?.Count > 0;
        }

        /// <summary>
        /// The serialised shape of the journal file; renaming these properties changes what
        /// existing files load as.
        /// </summary>
        private sealed class JournalState
        {
            public string ListingVersion { get; set; }
            public string SourceIdentityHash { get; set; }
            public Guid SourceGenerationPublicId { get; set; }
            public long LastSequence { get; set; }
            public List<MarketplaceAgentEventBatch> Pending { get; set; } = [];
        }
    }
}
