/*
 * Counts market-depth leases per key, ignoring case, with every access made under one lock.
 * Acquire adds a lease and raises the key's depth to the largest one requested, clamped to 1–50.
 * Release removes a lease and drops the key when none remain, which also resets its depth.
 * Snapshots are value copies, so the count and depth they hold always belong together.
 */
namespace GalteVan.Core.DataProviders.Kucoin;

internal readonly record struct KucoinMarketDepthLeaseSnapshot(
	int LeaseCount,
	int RequestedDepth)
{
	public bool IsActive => LeaseCount > 0;
}

internal sealed class KucoinMarketDepthLeaseRegistry
{
	private readonly object _syncRoot = new();
	private readonly Dictionary<string, LeaseState> _states = new(StringComparer.OrdinalIgnoreCase);

	public KucoinMarketDepthLeaseSnapshot Acquire(string key, int requestedDepth)
	{
		if (string.IsNullOrWhiteSpace(key))
		{
			throw new ArgumentException("A market-depth key is required.", nameof(key));
		}

		// A request of 100 becomes 50, and a request of 0 or less becomes 1.
		var safeDepth = Math.Clamp(requestedDepth, 1, 50);
		lock (_syncRoot)
		{
			if (!_states.TryGetValue(key, out var state))
			{
				state = new LeaseState();
				_states[key] = state;
			}

			state.LeaseCount++;
			// Depth only grows while leases remain: acquiring 20 and then 5 keeps 20, and
			// releasing either lease still leaves 20.
			state.RequestedDepth = Math.Max(state.RequestedDepth, safeDepth);
			return new KucoinMarketDepthLeaseSnapshot(
				state.LeaseCount,
				state.RequestedDepth);
		}
	}

	public bool TryGet(string key, out KucoinMarketDepthLeaseSnapshot snapshot)
	{
		snapshot = default;
		if (string.IsNullOrWhiteSpace(key))
		{
			return false;
		}

		lock (_syncRoot)
		{
			if (!_states.TryGetValue(key, out var state) || state.LeaseCount <= 0)
			{
				return false;
			}

			snapshot = new KucoinMarketDepthLeaseSnapshot(
				state.LeaseCount,
				state.RequestedDepth);
			return true;
		}
	}

	public KucoinMarketDepthLeaseSnapshot Release(string key)
	{
		if (string.IsNullOrWhiteSpace(key))
		{
			return default;
		}

		lock (_syncRoot)
		{
			if (!_states.TryGetValue(key, out var state))
			{
				return default;
			}

			if (state.LeaseCount > 0)
			{
				state.LeaseCount--;
			}

			if (state.LeaseCount <= 0)
			{
				_states.Remove(key);
				// The default snapshot has LeaseCount 0, so IsActive is false.
				return default;
			}

			return new KucoinMarketDepthLeaseSnapshot(
				state.LeaseCount,
				state.RequestedDepth);
		}
	}

	public void Clear()
	{
		lock (_syncRoot)
		{
			_states.Clear();
		}
	}

	private sealed class LeaseState
	{
		public int LeaseCount { get; set; }
		public int RequestedDepth { get; set; }
	}
}
