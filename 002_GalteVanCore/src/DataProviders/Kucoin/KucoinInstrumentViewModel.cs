/*
 * Wraps a KucoinInstrument for grid binding and for the instrument dialog. The editable properties
 * read and write straight through to the wrapped model and raise PropertyChanged only when the
 * value actually changes. The derived text properties format model values with the invariant
 * culture. ViewCommand opens an InstrumentWindow for this view model.
 */
using GalteVan.Chart.Annotations;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.UI.Windows;
using GalteVan.Model.Model;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace GalteVan.Core.DataProviders.Kucoin;

public class KucoinInstrumentViewModel : INotifyPropertyChanged
{
	private string _connectionName;
	private KucoinInstrument _dataModel;
	private bool _isReadOnly;

	public KucoinInstrumentViewModel(KucoinInstrument dataModel)
	{
		DataModel = dataModel;
		ViewCommand = new OperationCommand(View);
		// ViewObject is set to the model instance given at construction; assigning DataModel later
		// does not update it.
		ViewObject = DataModel;
		IsReadOnly = true;
	}

	public KucoinInstrument DataModel
	{
		get => _dataModel;
		set
		{
			if (_dataModel != value)
			{
				_dataModel = value;
				OnPropertyChanged(nameof(DataModel));
			}
		}
	}
	public object ViewObject { get; set; }
	/// <summary>
	/// Setters change the wrapped KucoinInstrument itself, so edits are visible through DataModel
	/// and ViewObject as well.
	/// </summary>
	public string Symbol
	{
		get => DataModel.Symbol;
		set
		{
			if (DataModel.Symbol != value)
			{
				DataModel.Symbol = value;
				OnPropertyChanged(nameof(Symbol));
			}
		}
	}

	public KucoinMarketType Type
	{
		get => DataModel.Type;
		set
		{
			if (DataModel.Type != value)
			{
				DataModel.Type = value;
				OnPropertyChanged(nameof(Type));
			}
		}
	}

	/// <summary>
	/// Exchanges is the upper-cased enum name, e.g. FUTURES, while SystemType keeps the enum's own
	/// casing.
	/// </summary>
	public string Exchanges => Type.ToString().ToUpperInvariant();
	public string SystemType => Type.ToString();
	/// <summary>
	/// Shows XBT as BTC, the same mapping the instrument manager uses.
	/// </summary>
	public string Base => NormalizeAsset(DataModel.BaseAsset);
	public string Quote => NormalizeAsset(DataModel.QuoteAsset);
	public string Description
	{
		get => DataModel.Description;
		set
		{
			if (DataModel.Description != value)
			{
				DataModel.Description = value;
				OnPropertyChanged(nameof(Description));
			}
		}
	}

	public double TickSize
	{
		get => DataModel.TickSize;
		set
		{
			if (DataModel.TickSize != value)
			{
				DataModel.TickSize = value;
				OnPropertyChanged(nameof(TickSize));
			}
		}
	}

	public int MaxLeverage
	{
		get => DataModel.MaxLeverage;
		set
		{
			if (DataModel.MaxLeverage != value)
			{
				DataModel.MaxLeverage = value;
				OnPropertyChanged(nameof(MaxLeverage));
			}
		}
	}

	public string ConnectionName
	{
		get => _connectionName;
		set
		{
			if (_connectionName != value)
			{
				_connectionName = value;
				OnPropertyChanged(nameof(ConnectionName));
			}
		}
	}

	public bool IsReadOnly
	{
		get => _isReadOnly;
		set
		{
			if (_isReadOnly != value)
			{
				_isReadOnly = value;
				OnPropertyChanged(nameof(IsReadOnly));
			}
		}
	}

	public ICommand ViewCommand { get; set; }

	public string PriceIncrement => TickSize.ToString(CultureInfo.InvariantCulture);
	public string MinLotSize => DataModel.LotSize.ToString(CultureInfo.InvariantCulture);
	/// <summary>
	/// A zero or negative notional is shown as blank rather than as 0.
	/// </summary>
	public string Notional => DataModel.Notional > 0 ? DataModel.Notional.ToString(CultureInfo.InvariantCulture) : string.Empty;
	public string Multiplier => DataModel.Multiplier.ToString(CultureInfo.InvariantCulture);

	public event PropertyChangedEventHandler? PropertyChanged;
	/// <summary>
	/// Shows the InstrumentWindow modally for this view model; the returned task is passed to
	/// FireAndForget.
	/// </summary>
	private void View(object obj)
	{
		ViewAsync(obj).FireAndForget();
	}

	private async Task ViewAsync(object obj)
	{
		var window = new InstrumentWindow(this);
		window.ShowDialog();
	}
	[NotifyPropertyChangedInvocator]
	protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}

	private static string NormalizeAsset(string asset)
		=> string.Equals(asset, "XBT", StringComparison.OrdinalIgnoreCase) ? "BTC" : asset;
}
