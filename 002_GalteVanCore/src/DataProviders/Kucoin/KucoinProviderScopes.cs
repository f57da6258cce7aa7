/*
 * Maps KuCoin market types, futures settlement currencies and instruments to the string keys that
 * keep credentials and private streams apart per account. Only USDT and USDC settlements are
 * recognized, and the bare futures key reads back as USDT. TryForInstrument resolves an instrument
 * in stages: catalog rules first, then resolved market metadata, symbol suffixes and text markers,
 * and finally a check that the instrument or connection looks like KuCoin before defaulting to
 * spot. IsCompatibleWithInstrument uses that result to check a key, and it passes whenever the
 * instrument's scope cannot be determined.
 */
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataProviders.Kucoin;

/// <summary>Credential and private-stream isolation keys for KuCoin accounts.</summary>
public static class KucoinProviderScopes
{
	public const string Spot = "kucoin:spot";
	/// <summary>
	/// The generic futures key, which TryGetFuturesSettlement treats as USDT-settled.
	/// </summary>
	public const string Futures = "kucoin:futures";
	public const string FuturesUsdt = "kucoin:futures:USDT";
	public const string FuturesUsdc = "kucoin:futures:USDC";

	/// <summary>
	/// Every non-spot market type gets the generic futures key, not a settlement-specific one.
	/// </summary>
	public static string ForMarket(KucoinMarketType marketType)
		=> marketType == KucoinMarketType.Spot ? Spot : Futures;

	/// <summary>
	/// Input is trimmed and upper-cased, so " usdc " yields the USDC key. Anything else throws.
	/// TryForFuturesSettlement is the non-throwing form.
	/// </summary>
	public static string ForFuturesSettlement(string? settlementCurrency)
	{
		var normalized = NormalizeFuturesSettlement(settlementCurrency);
		return normalized switch
		{
			"USDT" => FuturesUsdt,
			"USDC" => FuturesUsdc,
			_ => throw new ArgumentException($"Unsupported KuCoin Futures settlement currency '{settlementCurrency ?? "unknown"}'.", nameof(settlementCurrency)),
		};
	}

	public static bool TryForFuturesSettlement(string? settlementCurrency, out string? providerScopeKey)
	{
		providerScopeKey = null;
		var normalized = NormalizeFuturesSettlement(settlementCurrency);
		if (normalized == "USDT")
		{
			providerScopeKey = FuturesUsdt;
			return true;
		}
		if (normalized == "USDC")
		{
			providerScopeKey = FuturesUsdc;
			return true;
		}
		return false;
	}

	/// <summary>
	/// A trimmed, case-insensitive reverse lookup. The spot key and unknown keys return false.
	/// </summary>
	public static bool TryGetFuturesSettlement(string? providerScopeKey, out string? settlementCurrency)
	{
		settlementCurrency = null;
		var key = providerScopeKey?.Trim();
		if (string.Equals(key, FuturesUsdt, StringComparison.OrdinalIgnoreCase)
			|| string.Equals(key, Futures, StringComparison.OrdinalIgnoreCase))
		{
			settlementCurrency = "USDT";
			return true;
		}
		if (string.Equals(key, FuturesUsdc, StringComparison.OrdinalIgnoreCase))
		{
			settlementCurrency = "USDC";
			return true;
		}
		return false;
	}

	public static bool IsFuturesScope(string? providerScopeKey)
		=> TryGetFuturesSettlement(providerScopeKey, out _);

	/// <summary>
	/// For example, "kucoin:futures" with "usdt" is compatible, and with "USDC" it is not. A null
	/// or unsupported settlement is never compatible.
	/// </summary>
	public static bool IsCompatibleFuturesScope(string? providerScopeKey, string? settlementCurrency)
		=> TryGetFuturesSettlement(providerScopeKey, out var actual)
			&& string.Equals(actual, NormalizeFuturesSettlement(settlementCurrency), StringComparison.OrdinalIgnoreCase);

	public static bool TryForInstrument(Instrument? instrument, IConnection? connection, out string? providerScopeKey)
	{
		providerScopeKey = null;
		if (instrument is null)
			return false;

		if (KucoinInstrumentCatalog.TryCreateRules(instrument, out var providerRules))
		{
			if (providerRules.MarketType == KucoinMarketType.Spot)
			{
				providerScopeKey = Spot;
				return true;
			}
			// Futures rules take their settlement from the quote asset. An unsupported quote asset
			// fails rather than falling back to spot.
			return TryForFuturesSettlement(providerRules.QuoteAsset, out providerScopeKey);
		}

		var marketMetadata = InstrumentMarketMetadataResolver.Resolve(instrument, connection);
		// The resolved metadata's quote asset wins. Otherwise a USDTM or USDCM symbol suffix
		// supplies the settlement.
		var settlement = NormalizeFuturesSettlement(marketMetadata.QuoteAsset) ?? InferFuturesSettlement(instrument);
		var hasFuturesMetadata = marketMetadata.IsKucoinFutures
			|| settlement is not null
			|| ContainsFuturesMarker(instrument.Type)
			|| ContainsFuturesMarker(instrument.Exchanges);

		// Any futures evidence commits to futures. If no supported settlement is found, the result
		// is false, not spot.
		if (hasFuturesMetadata)
			return TryForFuturesSettlement(settlement, out providerScopeKey);

		// Spot is assumed only when the connection or the instrument shows a KuCoin identity.
		if (!HasKucoinIdentity(instrument, connection))
			return false;

		providerScopeKey = Spot;
		return true;
	}

	public static bool IsCompatibleWithInstrument(string? providerScopeKey, Instrument? instrument, IConnection? connection = null)
	{
		// An instrument whose scope cannot be resolved accepts any key.
		if (!TryForInstrument(instrument, connection, out var expectedProviderScopeKey))
			return true;
		if (string.Equals(expectedProviderScopeKey, Spot, StringComparison.OrdinalIgnoreCase))
			return string.Equals(providerScopeKey?.Trim(), Spot, StringComparison.OrdinalIgnoreCase);
		// A USDT expectation also accepts the generic futures key, because that key reads back as
		// USDT.
		return TryGetFuturesSettlement(expectedProviderScopeKey, out var settlement)
			&& IsCompatibleFuturesScope(providerScopeKey, settlement);
	}

	public static string? NormalizeFuturesSettlement(string? settlementCurrency)
	{
		var normalized = settlementCurrency?.Trim().ToUpperInvariant();
		return normalized is "USDT" or "USDC" ? normalized : null;
	}

	private static string? InferFuturesSettlement(Instrument instrument)
	{
		// Checks DpId, LocalSymbol and Symbol in that order, and the first suffix match wins. For
		// example, "XBTUSDTM" gives USDT.
		foreach (var value in new[] { instrument?.DpId, instrument?.LocalSymbol, instrument?.Symbol })
		{
			var symbol = value?.Trim();
			if (string.IsNullOrWhiteSpace(symbol)) continue;
			if (symbol.EndsWith("USDTM", StringComparison.OrdinalIgnoreCase)) return "USDT";
			if (symbol.EndsWith("USDCM", StringComparison.OrdinalIgnoreCase)) return "USDC";
		}
		return null;
	}

	private static bool HasKucoinIdentity(Instrument instrument, IConnection? connection)
	{
		// Takes the first available name, preferring the passed connection over the instrument's
		// own connection. The match is a case-insensitive substring test, and the instrument's
		// provider data can also establish identity.
		var identity = connection?.GetType().Name
			?? connection?.Name
			?? instrument?.Connection?.GetType().Name
			?? instrument?.Connection?.Name
			?? string.Empty;
		return identity.IndexOf("Kucoin", StringComparison.OrdinalIgnoreCase) >= 0
			|| instrument?.ProviderData?.IndexOf("KucoinInstrument", StringComparison.OrdinalIgnoreCase) >= 0;
	}

	/// <summary>
	/// A case-insensitive substring test, so "Perpetual Swap" matches. A null value never matches.
	/// </summary>
	private static bool ContainsFuturesMarker(string? value)
		=> value?.IndexOf("FUTURE", StringComparison.OrdinalIgnoreCase) >= 0
			|| value?.IndexOf("PERPETUAL", StringComparison.OrdinalIgnoreCase) >= 0;
}
