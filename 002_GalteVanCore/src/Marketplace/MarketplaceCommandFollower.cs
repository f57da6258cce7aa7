/*
 * Controls which follower may drive each account and instrument, records how far a follower has
 * read a source's order stream, and carries one page of backfilled order data. A process-wide
 * lease table lets a single lease id hold each account and instrument pair. Acquiring is
 * all-or-nothing, and releasing drops every pair stamped with that id. The checkpoint keeps a
 * listing version, a source generation id and a last sequence in a JSON file, and resets them when
 * the listing version differs. ReplaceGeneration must store a generation before Advance can
 * succeed, because Advance rejects any other generation.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using GalteVan.Core.Marketplace.Contracts;

namespace GalteVan.Core.Marketplace;

internal static class MarketplaceFollowerInstrumentLease
{
    /// <summary>
    /// Keys are "account|instrument" compared case-insensitively, so "Acc|ES" and "acc|es" are the
    /// same lease; each value is the id of the lease that claimed the pair.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Guid> Leases =
        new(StringComparer.OrdinalIgnoreCase);

    public static Guid Acquire(string account, IEnumerable<string> instruments)
    {
        var id = Guid.NewGuid();
        var acquired = new List<string>();
        // Case-insensitive Distinct stops "ES" and "es" in one request from colliding with the key
        // this same call has just added.
        foreach (var instrument in instruments.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var key = account.Trim() + "|" + instrument.Trim();
            if (!Leases.TryAdd(key, id))
            {
                // Removes only the keys this call added before the clash, so a failed Acquire
                // leaves no partial lease behind.
                foreach (var item in acquired) Leases.TryRemove(item, out _);
                throw new InvalidOperationException(
                    $"Account {account} is already controlled for marketplace instrument {instrument}.");
            }

            acquired.Add(key);
        }

        return id;
    }

    public static void Release(Guid id)
    {
        // Guid.NewGuid does not issue the empty id, so releasing a default id is a no-op.
        if (id == Guid.Empty) return;
        // ToArray snapshots the matching entries before any are removed from the dictionary.
        foreach (var item in Leases.Where(item => item.Value == id).ToArray())
            Leases.TryRemove(item.Key, out _);
    }
}

internal sealed class MarketplaceFollowerCheckpoint
{
    private static readonly JsonSerializerOptions CheckpointJsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly string _path;
    private readonly string _listingVersion;
    private CheckpointDocument _document;

    public MarketplaceFollowerCheckpoint(
        Guid listingPublicId,
        string listingVersion,
        string followerAccount,
        string? persistencePath = null)
    {
        _listingVersion = listingVersion;
        var directory = !string.IsNullOrWhiteSpace(persistencePath)
            ? Path.GetDirectoryName(persistencePath)
                ?? throw new ArgumentException(
                    "The checkpoint persistence path is invalid.",
                    nameof(persistencePath))
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalteVan",
                "Marketplace",
                "Followers");
        // GetDirectoryName yields an empty string for a bare file name, which means the current
        // directory; nothing is created then.
        if (directory.Length > 0) Directory.CreateDirectory(directory);

        if (string.IsNullOrWhiteSpace(persistencePath))
        {
            // The file name uses the first 16 hex characters of the account's SHA-256 rather than
            // the raw account text, giving names like "<32 hex listing id>-<16 hex>.checkpoint".
            var accountDigest = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes(followerAccount))).Substring(0, 16);
            _path = Path.Combine(
                directory,
                listingPublicId.ToString("N") + "-" + accountDigest + ".checkpoint");
        }
        else
        {
            _path = persistencePath;
        }

        _document = Load();
        // A different listing version discards the stored generation and sequence, and the empty
        // cursor is written at once.
        if (!string.Equals(_document.ListingVersion, _listingVersion, StringComparison.Ordinal))
        {
            _document = new CheckpointDocument { ListingVersion = _listingVersion };
            Save();
        }
    }

    public long LastSequence => _document.LastSequence;
    public Guid SourceGenerationPublicId => _document.SourceGenerationPublicId;

    public void ReplaceGeneration(
        Guid sourceGenerationPublicId,
        long throughSequence)
    {
        if (sourceGenerationPublicId == Guid.Empty)
            throw new ArgumentException(
                "A source generation is required.", nameof(sourceGenerationPublicId));
        if (throughSequence < 0)
            throw new ArgumentOutOfRangeException(nameof(throughSequence));
        // Repeating the stored generation and sequence skips the write.
        if (_document.SourceGenerationPublicId == sourceGenerationPublicId &&
            _document.LastSequence == throughSequence)
            return;

        var previous = _document;
        _document = new CheckpointDocument
        {
            ListingVersion = _listingVersion,
            SourceGenerationPublicId = sourceGenerationPublicId,
            LastSequence = throughSequence
        };
        // On a failed write, the in-memory document goes back to the old one, so memory keeps
        // matching the file.
        try { Save(); }
        catch { _document = previous; throw; }
    }

    public void Advance(long sequence, Guid sourceGenerationPublicId)
    {
        if (sourceGenerationPublicId == Guid.Empty ||
            _document.SourceGenerationPublicId != sourceGenerationPublicId)
            throw new InvalidOperationException(
                "Cannot advance a marketplace checkpoint for a different source generation.");
        // Stale or repeated sequences are ignored: with 10 stored, Advance(7) does nothing, while
        // Advance(12) stores and writes 12.
        if (sequence <= _document.LastSequence)
            return;
        var previous = _document.LastSequence;
        _document.LastSequence = sequence;
        try { Save(); }
        catch { _document.LastSequence = previous; throw; }
    }

    private CheckpointDocument Load()
    {
        if (!File.Exists(_path))
            return new CheckpointDocument { ListingVersion = _listingVersion };

        var content = File.ReadAllText(_path);
        // Content that is only digits (NumberStyles.None allows no sign or spaces) gives an empty
        // cursor at sequence 0. The parsed number is not used, and nothing is written until the
        // next save.
        if (long.TryParse(content, NumberStyles.None,
            CultureInfo.InvariantCulture, out var legacySequence))
        {
            return new CheckpointDocument
            {
                ListingVersion = _listingVersion
            };
        }

        try
        {
            var document = JsonSerializer.Deserialize<CheckpointDocument>(
                content, CheckpointJsonOptions) ?? new CheckpointDocument
                {
                    ListingVersion = _listingVersion
                };
            // A negative sequence is rejected, and so is a nonzero sequence with no generation,
            // since that position cannot be tied to a stream.
            if (document.LastSequence < 0 ||
                (document.SourceGenerationPublicId == Guid.Empty &&
                 document.LastSequence != 0))
                throw new InvalidOperationException(
                    "The marketplace follower checkpoint contains an invalid generation cursor.");
            return document;
        }
        catch (JsonException ex)
        {
            // Only JSON errors are wrapped here; I/O errors from reading pass through unchanged.
            throw new InvalidOperationException(
                "The marketplace follower checkpoint is unreadable. Following is blocked to prevent replaying or skipping live orders.",
                ex);
        }
    }

    private void Save()
    {
        // Serializing to a side file and moving it over the target replaces the checkpoint in one
        // step rather than rewriting it in place.
        var temporaryPath = _path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(
            _document, CheckpointJsonOptions));
        File.Move(temporaryPath, _path, overwrite: true);
    }

    private sealed class CheckpointDocument
    {
        public string? ListingVersion { get; set; }
        public Guid SourceGenerationPublicId { get; set; }
        public long LastSequence { get; set; }
    }
}

/// <summary>
/// Holds one backfill result: the source generation, whether it changed, an optional snapshot,
/// events (empty when unset), and the earliest and last sequences the source still has.
/// </summary>
internal sealed class MarketplaceAgentBackfillPage
{
    public Guid SourceGenerationPublicId { get; init; }
    public bool GenerationChanged { get; init; }
    public MarketplaceAgentOrderSnapshot? Snapshot { get; init; }
    public IReadOnlyList<MarketplaceAgentOrderEvent> Events { get; init; } =
        Array.Empty<MarketplaceAgentOrderEvent>();
    public long EarliestAvailableSequence { get; init; }
    public long LastAvailableSequence { get; init; }
}
