/*
 * Lists KuCoin spot and futures instruments in a searchable grid and turns a chosen entry into the
 * application's generic Instrument record. FindInstruments reads the filter settings on the UI
 * thread, fetches and deduplicates instruments from the connection off that thread, filters them
 * by market type and search text, enriches fee rates, and publishes view models back on the UI
 * thread. The display helpers rewrite symbols that start with XBT so that Symbol, Product and
 * Description show BTC, while LocalSymbol and DpId keep the provider symbol.
 * NormalizeInstrumentForDisplay is public and static, so the same rewrite can be applied to any
 * Instrument.
 */
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.UI.Windows;
using GalteVan.Model.Model;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Instrument=GalteVan.Model.Model.Instrument;

namespace GalteVan.Core.DataProviders.Kucoin;

public class KucoinInstrumentManager : BaseInstrumentManager<KucoinInstrumentViewModel, KucoinInstrument>
{
	/// <summary>
	/// Maps a market type to the text stored in Instrument.Type; a type missing from this table
	/// falls back to its enum name when an instrument is converted.
	/// </summary>
	public static readonly Dictionary<KucoinMarketType, string> TypeConvertTable = new()
	{
		{ KucoinMarketType.Spot, "SPOT" },
		{ KucoinMarketType.Futures, "FUTURE" }
	};
	private readonly Kucoin _connection;
	public KucoinInstrumentManager(Kucoin connection)
		: base(connection)
	{
		_connection = connection;

		// The column layout lives in the shared SystemOptions and is created only when the key is
		// absent, so a layout that is already stored is kept as it is.
		if (!SystemOptions.Instance.ViewOptions.ContainsKey("KucoinInstruments"))
		{
			SystemOptions.Instance.ViewOptions.Add("KucoinInstruments",
				new GridColumnCustomization
				{
					Name = "KucoinInstruments",
					Columns = new ObservableCollection<GridColumnInfo>
					{
						new GridColumnInfo("Symbol", "Symbol", Visibility.Visible, 100),
						new GridColumnInfo("Type", "Type", Visibility.Visible, 100),
						new GridColumnInfo("Exchanges", "Exchange", Visibility.Visible, 100),
						new GridColumnInfo("Description", "Description", Visibility.Visible, 100),
						new GridColumnInfo("MaxLeverage", "Max Lev", Visibility.Visible, 100)
					}
				}
			);
		}

		InstrumentColumnCustomization = SystemOptions.Instance.ViewOptions["KucoinInstruments"];
		// A stored layout that lacks the MaxLeverage column gets it appended, so the grid always
		// has that column.
		if (InstrumentColumnCustomization.Columns.All(column => column.Name != nameof(KucoinInstrument.MaxLeverage)))
		{
			InstrumentColumnCustomization.Columns.Add(new GridColumnInfo(nameof(KucoinInstrument.MaxLeverage), "Max Lev", Visibility.Visible, 100));
		}
	}

	/// <summary>
	/// Builds the generic Instrument from a grid row: the provider symbol goes into LocalSymbol and
	/// DpId, the display symbol into Symbol, and the serialized KucoinInstrument into ProviderData.
	/// For a futures row XBTUSDTM with assets XBT and USDT, Symbol becomes BTCUSDT.PERP. The result
	/// then goes through NormalizeInstrumentForDisplay, which rewrites XBT symbols from the
	/// provider symbol a second time.
	/// </summary>
	protected override Instrument ProviderInstrumentToInstrument(KucoinInstrumentViewModel providerInstrumentVm)
	{
		var providerSymbol = providerInstrumentVm.Symbol;
		var displaySymbol = GetDisplaySymbol(providerInstrumentVm.DataModel, providerSymbol);
		var displayBase = GetDisplayAsset(providerInstrumentVm.DataModel.BaseAsset);
		var displayQuote = GetDisplayAsset(providerInstrumentVm.DataModel.QuoteAsset);
		var instrument = new Instrument
		{
			Symbol = displaySymbol,
			LocalSymbol = providerSymbol,
			DpId = providerSymbol,
			Country = "",
			TradingHours = "",
			Currency = providerInstrumentVm.DataModel.QuoteAsset,
			Exchanges = providerInstrumentVm.Type.ToString(),
			Product = displayBase,
			Description = GetDescription(providerInstrumentVm.DataModel, displayBase, displayQuote),
			Multiplier = providerInstrumentVm.DataModel.Multiplier,
			PriceIncrements = providerInstrumentVm.TickSize.ToString(CultureInfo.InvariantCulture)
		};

		instrument.Type = TypeConvertTable.ContainsKey(providerInstrumentVm.Type) ? TypeConvertTable[providerInstrumentVm.Type] : providerInstrumentVm.Type.ToString();
		instrument.PriceIncrements = providerInstrumentVm.TickSize.ToString(CultureInfo.InvariantCulture);
		instrument.ConnectionId = _connection.Id;
		instrument.ProviderData = Serialize(providerInstrumentVm.DataModel);
		return NormalizeInstrumentForDisplay(instrument);
	}

	/// <summary>
	/// Returns null for null and leaves non-XBT instruments unchanged. For DpId XBTUSDM with Type
	/// FUTURE, the quote is USD and the base is BTCUSD, so Symbol becomes BTCUSD.PERP, Currency
	/// becomes USD and Description becomes "BTC/USD Perpetual (KuCoin: XBTUSDM)". The provider
	/// symbol is found again through DpId, so running this twice gives the same result.
	/// </summary>
	public static Instrument? NormalizeInstrumentForDisplay(Instrument? instrument)
	{
		if (instrument is null)
		{
			return null;
		}

		var providerSymbol = ResolveProviderSymbol(instrument);
		if (string.IsNullOrWhiteSpace(providerSymbol))
		{
			return instrument;
		}

		if (IsXbtProviderSymbol(providerSymbol))
		{
			var displayQuote = GetDisplayQuoteFromProviderSymbol(providerSymbol, instrument.Currency);
			// When no quote can be derived from the suffix or from Currency, the raw provider
			// symbol is used as the display base.
			var displayBase = string.IsNullOrWhiteSpace(displayQuote) ? providerSymbol : $"BTC{displayQuote}";
			var isFutures = IsFuturesInstrument(instrument, providerSymbol);
			var displaySymbol = isFutures
				? $"{displayBase}{GetFuturesDisplaySuffix(providerSymbol)}"
				: displayBase;

			instrument.Symbol = displaySymbol;
			instrument.LocalSymbol = providerSymbol;
			instrument.DpId = providerSymbol;
			instrument.Product = "BTC";

			if (!string.IsNullOrWhiteSpace(displayQuote))
			{
				instrument.Currency = displayQuote;
			}

			// XBT contracts are labelled Perpetual or Delivery here, the same way GetDescription
			// tells them apart.
			var contractType = IsPerpetualSymbol(providerSymbol) ? "Perpetual" : "Delivery";
			instrument.Description = string.IsNullOrWhiteSpace(displayQuote)
				? $"BTC {contractType} (KuCoin: {providerSymbol})"
				: $"BTC/{displayQuote} {contractType} (KuCoin: {providerSymbol})";
		}

		return instrument;
	}

	/// <summary>
	/// Takes the first of DpId, LocalSymbol and Symbol that starts with XBT. When none does, it
	/// returns the first non-null one, which the caller then leaves unrewritten because it does not
	/// start with XBT.
	/// </summary>
	private static string? ResolveProviderSymbol(Instrument instrument)
	{
		if (IsKucoinProviderSymbol(instrument.DpId))
		{
			return instrument.DpId;
		}

		if (IsKucoinProviderSymbol(instrument.LocalSymbol))
		{
			return instrument.LocalSymbol;
		}

		if (IsKucoinProviderSymbol(instrument.Symbol))
		{
			return instrument.Symbol;
		}

		return instrument.DpId ?? instrument.LocalSymbol ?? instrument.Symbol;
	}

	private static bool IsKucoinProviderSymbol(string? symbol)
		=> IsXbtProviderSymbol(symbol);

	/// <summary>
	/// When both assets are present, the display assets are joined and futures get a .PERP or .FUT
	/// suffix, e.g. base XBT and quote USD on XBTUSDM give BTCUSD.PERP. When an asset is blank, the
	/// result is built from the provider symbol instead.
	/// </summary>
	internal static string GetDisplaySymbol(KucoinInstrument instrument, string providerSymbol)
	{
		if (instrument is null)
		{
			return providerSymbol;
		}

		var displayBase = GetDisplayAsset(instrument.BaseAsset);
		var displayQuote = GetDisplayAsset(instrument.QuoteAsset);
		if (!string.IsNullOrWhiteSpace(displayBase) && !string.IsNullOrWhiteSpace(displayQuote))
		{
			var displaySymbolCore = displayBase + displayQuote;
			return instrument.Type == KucoinMarketType.Futures
				? displaySymbolCore + GetFuturesDisplaySuffix(providerSymbol)
				: displaySymbolCore;
		}

		// When there is no recognised suffix, the quote lookup returns null and the interpolation
		// yields just "BTC".
		var displaySymbol = IsXbtProviderSymbol(providerSymbol)
			? $"BTC{GetDisplayQuoteFromProviderSymbol(providerSymbol)}"
			: providerSymbol;

		return instrument.Type == KucoinMarketType.Futures
			? displaySymbol + GetFuturesDisplaySuffix(providerSymbol)
			: displaySymbol;
	}

	/// <summary>
	/// Reports futures when Type contains FUTURE (as written through TypeConvertTable), when
	/// Exchanges equals the enum name Futures (as ProviderInstrumentToInstrument writes it), or
	/// when the symbol has a perpetual suffix.
	/// </summary>
	private static bool IsFuturesInstrument(Instrument? instrument, string providerSymbol)
	{
		if (instrument?.Type?.IndexOf("FUTURE", StringComparison.OrdinalIgnoreCase) >= 0)
		{
			return true;
		}

		if (string.Equals(instrument?.Exchanges, KucoinMarketType.Futures.ToString(), StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}

		return IsPerpetualSymbol(providerSymbol);
	}

	private static string GetFuturesDisplaySuffix(string providerSymbol)
		=> IsPerpetualSymbol(providerSymbol) ? ".PERP" : ".FUT";

	/// <summary>
	/// Maps XBT to BTC in any letter case; any other value, null included, passes through
	/// unchanged.
	/// </summary>
	private static string GetDisplayAsset(string asset)
		=> string.Equals(asset, "XBT", StringComparison.OrdinalIgnoreCase) ? "BTC" : asset;

	/// <summary>
	/// Uses "base/quote" when both display assets are present and the provider description
	/// otherwise. For XBT-based instruments it appends Perpetual or Delivery and the provider
	/// symbol, and it falls back to the symbol when the description is blank.
	/// </summary>
	private static string GetDescription(KucoinInstrument instrument, string displayBase, string displayQuote)
	{
		var baseDescription = !string.IsNullOrWhiteSpace(displayBase) && !string.IsNullOrWhiteSpace(displayQuote)
			? $"{displayBase}/{displayQuote}"
			: instrument.Description;

		if (string.Equals(instrument.BaseAsset, "XBT", StringComparison.OrdinalIgnoreCase)
			&& !string.IsNullOrWhiteSpace(instrument.Symbol))
		{
			var contractType = IsPerpetualSymbol(instrument.Symbol) ? "Perpetual" : "Delivery";
			return $"{baseDescription} {contractType} (KuCoin: {instrument.Symbol})";
		}

		return !string.IsNullOrWhiteSpace(baseDescription) ? baseDescription : instrument.Symbol;
	}

	/// <summary>
	/// Perpetual means the symbol ends in USDTM, USDCM or USDM, ignoring case; any other futures
	/// symbol is treated as a delivery contract.
	/// </summary>
	private static bool IsPerpetualSymbol(string? symbol)
	{
		if (string.IsNullOrWhiteSpace(symbol))
		{
			return false;
		}

		return symbol.EndsWith("USDTM", StringComparison.OrdinalIgnoreCase)
			|| symbol.EndsWith("USDCM", StringComparison.OrdinalIgnoreCase)
			|| symbol.EndsWith("USDM", StringComparison.OrdinalIgnoreCase);
	}

	private static bool IsXbtProviderSymbol(string? symbol)
		=> !string.IsNullOrWhiteSpace(symbol)
		   && symbol.StartsWith("XBT", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Derives the quote from the perpetual suffix, e.g. XBTUSDCM gives USDC; otherwise it returns
	/// the fallback with XBT mapped to BTC.
	/// </summary>
	private static string GetDisplayQuoteFromProviderSymbol(
		string providerSymbol,
		string? fallbackQuote = null)
	{
		if (string.IsNullOrWhiteSpace(providerSymbol))
		{
			return GetDisplayAsset(fallbackQuote);
		}

		if (providerSymbol.EndsWith("USDTM", StringComparison.OrdinalIgnoreCase))
		{
			return "USDT";
		}

		if (providerSymbol.EndsWith("USDCM", StringComparison.OrdinalIgnoreCase))
		{
			return "USDC";
		}

		if (providerSymbol.EndsWith("USDM", StringComparison.OrdinalIgnoreCase))
		{
			return "USD";
		}

		return GetDisplayAsset(fallbackQuote);
	}

	/// <summary>
	/// These strings must match the comparisons in FindInstruments: All skips type filtering, Spot
	/// selects spot, and any other value selects futures.
	/// </summary>
	protected override void FillTypes()
	{
		TypesItems = new ObservableCollection<string>
		{
			"All",
			"Spot",
			"Future"
		};
		_selectedType = "All";
	}

	/// <summary>
	/// UI-bound values are copied into locals on the UI thread before the awaits, and the
	/// collection is replaced in one UI-thread call. The finally block clears IsBusy even when
	/// fetching throws. The add buttons are re-enabled only on success, and they stay disabled when
	/// the connection is not an IDataProvider.
	/// </summary>
	protected override async Task FindInstruments()
	{
		string? selectedType = null;
		string? searchText = null;
		string? connectionName = null;
		try
		{
			await InvokeOnUiAsync(() =>
			{
				IsBusy = true;
				IsAddEnable = false;
				IsAddAllEnable = false;
				Message = "Get instruments from provider...";
				selectedType = SelectedType;
				searchText = Instrument;
				connectionName = _connection.Name;
			}).ConfigureAwait(false);

			if (_connection is IDataProvider dataProvider)
			{
				var listInstruments = await dataProvider.GetInstruments().ConfigureAwait(false);
				var instrumentList = listInstruments
					.OfType<KucoinInstrument>()
					.ToList();
				// Deduplication runs before any filtering, so the filters and the count shown only
				// ever see unique instruments.
				instrumentList = KucoinClient.DeduplicateInstrumentPayload(instrumentList).ToList();

				if (!string.Equals(selectedType, "All", StringComparison.OrdinalIgnoreCase))
				{
					var filterType = string.Equals(selectedType, "Spot", StringComparison.OrdinalIgnoreCase)
						? KucoinMarketType.Spot
						: KucoinMarketType.Futures;
					instrumentList = instrumentList.Where(x => x.Type == filterType).ToList();
				}

				// The literal text "Symbol" is treated like an empty search.
				if (!string.IsNullOrEmpty(searchText) && searchText != "Symbol")
				{
					instrumentList = instrumentList
						.Where(x => MatchesInstrumentSearch(x, searchText))
						.ToList();
				}

				instrumentList = instrumentList.ToList();

				if (_connection.Client is KucoinClient kucoinClient)
				{
					// Fee enrichment runs after filtering, so only the instruments that will be
					// listed are enriched.
					await kucoinClient.EnrichActualFeeRatesAsync(instrumentList).ConfigureAwait(false);
				}

				// Rows are sorted by provider symbol, not by display symbol.
				var viewModels = instrumentList
					.OrderBy(x => x.Symbol)
					.Select(instrument => new KucoinInstrumentViewModel(instrument)
					{
						ConnectionName = connectionName
					})
					.ToList();

				await InvokeOnUiAsync(() =>
				{
					Instruments.Clear();
					MaxCount = viewModels.Count;
					foreach (var viewModel in viewModels)
					{
						Instruments.Add(viewModel);
					}
					SelectedInstrument = Instruments.FirstOrDefault();
					IsAddEnable = true;
					IsAddAllEnable = true;
				}).ConfigureAwait(false);
			}
		}
		finally
		{
			await InvokeOnUiAsync(() =>
			{
				IsBusy = false;
			}).ConfigureAwait(false);
		}
	}

	private static Task InvokeOnUiAsync(Action action)
		=> InvokeOnDispatcherAsync(Application.Current?.Dispatcher, action);

	/// <summary>
	/// Runs the action inline when there is no dispatcher (no WPF Application) or when the caller
	/// is already on the dispatcher thread. Otherwise it queues the action and returns a task that
	/// completes once the action has run.
	/// </summary>
	internal static Task InvokeOnDispatcherAsync(Dispatcher? dispatcher, Action action)
	{
		ArgumentNullException.ThrowIfNull(action);

		if (dispatcher is null || dispatcher.CheckAccess())
		{
			action();
			return Task.CompletedTask;
		}

		return dispatcher.InvokeAsync(action).Task;
	}

	/// <summary>
	/// Matches against both provider and display forms after normalization. The search "btc-usdt"
	/// becomes BTCUSDT, which is contained in the display symbol BTCUSDT.PERP of futures XBTUSDTM
	/// once that is normalized to BTCUSDTPERP.
	/// </summary>
	private static bool MatchesInstrumentSearch(KucoinInstrument instrument, string searchText)
	{
		if (instrument is null || string.IsNullOrWhiteSpace(searchText))
		{
			return true;
		}

		var normalizedSearch = NormalizeSearchText(searchText);
		var providerSymbol = instrument.Symbol ?? string.Empty;
		var displaySymbol = GetDisplaySymbol(instrument, providerSymbol);
		var displayBase = GetDisplayAsset(instrument.BaseAsset);
		var displayQuote = GetDisplayAsset(instrument.QuoteAsset);

		return ContainsNormalized(providerSymbol, normalizedSearch)
		       || ContainsNormalized(displaySymbol, normalizedSearch)
		       || ContainsNormalized(instrument.Description, normalizedSearch)
		       || ContainsNormalized(displayBase, normalizedSearch)
		       || ContainsNormalized(displayQuote, normalizedSearch)
		       || ContainsNormalized(displayBase + displayQuote, normalizedSearch);
	}

	private static bool ContainsNormalized(string? value, string normalizedSearch)
		=> !string.IsNullOrWhiteSpace(value)
		   && NormalizeSearchText(value).Contains(normalizedSearch, StringComparison.Ordinal);

	/// <summary>
	/// Keeps only letters and digits and upper-cases them, so "btc/usdt.perp" becomes BTCUSDTPERP.
	/// Search text made only of punctuation normalizes to an empty string, which matches every
	/// non-blank value.
	/// </summary>
	private static string NormalizeSearchText(string? value)
		=> new((value ?? string.Empty)
			.Where(char.IsLetterOrDigit)
			.Select(char.ToUpperInvariant)
			.ToArray());
}
