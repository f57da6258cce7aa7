/*
 * Decides whether a newly received KuCoin order-book snapshot or ticker quote should replace the
 * one already held, and also computes reconnect backoff and converts provider timestamps. Both
 * acceptance checks first require the candidate to be fresh: received no more than the TTL ago and
 * no more than one second in the future. A fresh candidate always replaces a missing or stale
 * current value. Otherwise provider sequence numbers decide first, then provider timestamps, then
 * local receipt time. Every DateTime comparison goes through EnsureUtc, so values of unspecified
 * kind are read as UTC rather than shifted.
 */
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.MarketDepth;

namespace GalteVan.Core.DataProviders.Kucoin;

internal static class KucoinMarketDepthRecoveryPolicy
{
	/// <summary>
	/// Scope labels for sequence numbers. ShouldAcceptSnapshot orders two snapshots by sequence
	/// only when both carry the same non-blank scope, compared case-insensitively.
	/// </summary>
	internal const string DepthSequenceScope = "KuCoinDepth";
	internal const string TickerSequenceScope = "KuCoinTicker";

	/// <summary>
	/// Default TTL, used whenever a caller passes a null freshnessTtl.
	/// </summary>
	internal static readonly TimeSpan SnapshotFreshnessTtl = TimeSpan.FromSeconds(10);

	/// <summary>
	/// A null snapshot, or one without market data, is never fresh, whatever its receipt time.
	/// </summary>
	internal static bool IsFresh(MarketDepthSnapshot? snapshot, DateTime nowUtc, TimeSpan? freshnessTtl = null)
		=> snapshot?.HasMarketData == true && IsFreshReceipt(snapshot.ReceivedAtUtc, nowUtc, freshnessTtl ?? SnapshotFreshnessTtl);

	internal static bool IsFresh(KucoinTickerQuote? quote, DateTime nowUtc, TimeSpan? freshnessTtl = null)
		=> quote is not null && IsFreshReceipt(quote.ReceivedAtUtc, nowUtc, freshnessTtl ?? SnapshotFreshnessTtl);

	/// <summary>
	/// A reference quote counts only if its mark price or its index price is positive, so a quote
	/// with both at zero is treated as absent.
	/// </summary>
	internal static bool IsFresh(KucoinReferencePriceQuote? quote, DateTime nowUtc, TimeSpan? freshnessTtl = null)
		=> quote is not null
			&& (quote.MarkPrice > 0d || quote.IndexPrice > 0d)
			&& IsFreshReceipt(quote.ReceivedAtUtc, nowUtc, freshnessTtl ?? SnapshotFreshnessTtl);

	internal static bool ShouldAcceptSnapshot(
		MarketDepthSnapshot candidate,
		MarketDepthSnapshot? current,
		DateTime nowUtc,
		TimeSpan? freshnessTtl = null)
	{
		var effectiveTtl = freshnessTtl ?? SnapshotFreshnessTtl;
		if (!IsFresh(candidate, nowUtc, effectiveTtl))
			return false;

		if (current is null || !IsFresh(current, nowUtc, effectiveTtl))
			return true;

		// Sequences can be compared only if both are positive and the scopes match. For example,
		// candidate 105 against current 104 is accepted and 103 is rejected. Equal sequences fall
		// through to a later provider timestamp or a deeper book.
		var sameSequenceScope = candidate.ProviderSequence > 0
			&& current.ProviderSequence > 0
			&& !string.IsNullOrWhiteSpace(candidate.ProviderSequenceScope)
			&& string.Equals(candidate.ProviderSequenceScope, current.ProviderSequenceScope, StringComparison.OrdinalIgnoreCase);
		if (sameSequenceScope)
		{
			if (candidate.ProviderSequence > current.ProviderSequence)
				return true;
			if (candidate.ProviderSequence < current.ProviderSequence)
				return false;
			return IsLaterProviderTimestamp(candidate.ProviderTimestampUtc, current.ProviderTimestampUtc)
				|| HasRicherDepth(candidate, current);
		}

		// If the current snapshot is sequenced and the candidate has no positive sequence in the
		// same scope, the candidate is rejected. This stops an unsequenced update from displacing
		// a sequenced one.
		if (current.ProviderSequence > 0L
			&& (!candidate.ProviderSequence.HasValue || candidate.ProviderSequence.Value <= 0L)
			&& !string.IsNullOrWhiteSpace(current.ProviderSequenceScope)
			&& string.Equals(candidate.ProviderSequenceScope, current.ProviderSequenceScope, StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		// A zero comparison means the timestamps are equal or one of them is missing. Either way
		// the decision moves on to the next check.
		var timestampComparison = CompareProviderTimestamps(candidate.ProviderTimestampUtc, current.ProviderTimestampUtc);
		if (timestampComparison != 0)
			return timestampComparison > 0;

		// A candidate without a provider timestamp loses to a current snapshot that has one.
		if (candidate.ProviderTimestampUtc == default && current.ProviderTimestampUtc != default)
			return false;

		// Last tiebreak: a strictly later local receipt wins, so equal receipt times keep the
		// current snapshot.
		return EnsureUtc(candidate.ReceivedAtUtc) > EnsureUtc(current.ReceivedAtUtc);
	}

	internal static bool ShouldAcceptQuote(
		KucoinTickerQuote candidate,
		KucoinTickerQuote? current,
		DateTime nowUtc,
		TimeSpan? freshnessTtl = null)
	{
		var effectiveTtl = freshnessTtl ?? SnapshotFreshnessTtl;
		if (!IsFresh(candidate, nowUtc, effectiveTtl))
			return false;

		if (current is null || !IsFresh(current, nowUtc, effectiveTtl))
			return true;

		// Unlike snapshots, quotes compare sequences without any scope check. An equal sequence is
		// rejected, because the candidate must be strictly greater.
		if (candidate.ProviderSequence > 0L && current.ProviderSequence > 0L)
			return candidate.ProviderSequence > current.ProviderSequence;

		if ((!candidate.ProviderSequence.HasValue || candidate.ProviderSequence.Value <= 0L)
			&& current.ProviderSequence > 0L)
		{
			return false;
		}

		var timestampComparison = CompareProviderTimestamps(candidate.Timestamp, current.Timestamp);
		if (timestampComparison != 0)
			return timestampComparison > 0;

		if (candidate.Timestamp == default && current.Timestamp != default)
			return false;

		return EnsureUtc(candidate.ReceivedAtUtc) > EnsureUtc(current.ReceivedAtUtc);
	}

	/// <summary>
	/// Failures are clamped to 1..6, which gives 1, 2, 4, 8, 16 or 32 seconds, with 32 capped to
	/// 30. Jitter is clamped to 100..750 ms. For example, 3 failures with jitter 50 gives 4 s + 100
	/// ms, and 0 failures is treated as 1.
	/// </summary>
	internal static TimeSpan GetReconnectDelay(int consecutiveFailures, int jitterMilliseconds)
	{
		var boundedFailures = Math.Clamp(consecutiveFailures, 1, 6);
		var exponentialSeconds = Math.Min(30d, Math.Pow(2d, boundedFailures - 1));
		var bounded = Math.Clamp(jitterMilliseconds, 100, 750);
		return TimeSpan.FromSeconds(exponentialSeconds) + TimeSpan.FromMilliseconds(bounded);
	}

	/// <summary>
	/// The unit is inferred from magnitude: above 1e17 it is nanoseconds, above 1e14 microseconds,
	/// above 1e10 milliseconds, otherwise seconds. A 13-digit value is therefore read as
	/// milliseconds and a 10-digit value as seconds. Zero or negative input returns default.
	/// </summary>
	internal static DateTime ResolveProviderTimestamp(long timestamp)
	{
		if (timestamp <= 0)
			return default;

		try
		{
			if (timestamp > 100000000000000000L) return DateTimeOffset.FromUnixTimeMilliseconds(timestamp / 1000000L).UtcDateTime;
			if (timestamp > 100000000000000L) return DateTimeOffset.FromUnixTimeMilliseconds(timestamp / 1000L).UtcDateTime;
			if (timestamp > 10000000000L) return DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime;
			return DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime;
		}
		catch (ArgumentOutOfRangeException)
		{
			return default;
		}
	}

	private static bool IsFreshReceipt(DateTime receivedAtUtc, DateTime nowUtc, TimeSpan freshnessTtl)
	{
		if (receivedAtUtc == default || freshnessTtl <= TimeSpan.Zero)
			return false;

		var age = EnsureUtc(nowUtc) - EnsureUtc(receivedAtUtc);
		// A negative age is allowed down to -1 s to tolerate clock skew. With a 10 s TTL, a
		// receipt 10.5 s old is stale, and one 0.5 s in the future is fresh.
		return age >= TimeSpan.FromSeconds(-1) && age <= freshnessTtl;
	}

	private static bool IsLaterProviderTimestamp(DateTime candidate, DateTime current)
		=> candidate != default && current != default && EnsureUtc(candidate) > EnsureUtc(current);

	/// <summary>
	/// Null level lists count as zero. The candidate must have at least as many levels on both
	/// sides and strictly more on one. For example, 10/10 beats 10/8, but 12/7 does not beat 10/8.
	/// </summary>
	private static bool HasRicherDepth(MarketDepthSnapshot candidate, MarketDepthSnapshot current)
	{
		var candidateBids = candidate.Bids?.Count ?? 0;
		var candidateAsks = candidate.Asks?.Count ?? 0;
		var currentBids = current.Bids?.Count ?? 0;
		var currentAsks = current.Asks?.Count ?? 0;
		return candidateBids >= currentBids
			&& candidateAsks >= currentAsks
			&& (candidateBids > currentBids || candidateAsks > currentAsks);
	}

	private static int CompareProviderTimestamps(DateTime candidate, DateTime current)
	{
		if (candidate == default || current == default)
			return 0;

		return DateTime.Compare(EnsureUtc(candidate), EnsureUtc(current));
	}

	/// <summary>
	/// Unspecified kind is relabeled as UTC without changing the clock value, while Local values
	/// are converted.
	/// </summary>
	private static DateTime EnsureUtc(DateTime value) => value.Kind switch
	{
		DateTimeKind.Utc => value,
		DateTimeKind.Local => value.ToUniversalTime(),
		_ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
	};
}
