using System.Collections.ObjectModel;
using System.Linq;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;
using GalteVan.Core.ViewModels;

namespace GalteVan.Core.CustomProperties.ViewModels;

/// <summary>
/// The series an indicator can take as its input: the price series of its data-calc context, then
/// the top-level indicators on it. SelectedSeries is the one picked.
/// </summary>
public class SelectSeriesViewModel : ViewModelBase
{
    private readonly DataCalcContext _dataCalcContext;
    private object _selectedSeries;

    public SelectSeriesViewModel(DataCalcContext dataCalcContext)
    {
        _dataCalcContext = dataCalcContext;
    }

    public ObservableCollection<object> SeriesCollection { get; } = new ObservableCollection<object>();

    public object SelectedSeries
    {
        get => _selectedSeries;
        set
        {
            if (ReferenceEquals(_selectedSeries, value))
                return;

            _selectedSeries = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Fills the list again. A price-series input stands in the list in place of the context's
    /// series of the same name, and any other input not in the list is added at its end, so the
    /// current input can always be selected.
    /// </summary>
    public void Init(ISeries<double> input)
    {
        SeriesCollection.Clear();
        foreach (var property in new[] { CandleProperty.Open, CandleProperty.High, CandleProperty.Low, CandleProperty.Close, CandleProperty.Volume })
        {
            var name = property.ToString();
            SeriesCollection.Add(input is not IndicatorBase && input?.Name == name
                ? input
                : new Series<double>(_dataCalcContext, property, -1) { Name = name });
        }

        foreach (var indicator in _dataCalcContext?.Scripts.OfType<IndicatorBase>().Where(script => script.Parent == null) ?? Enumerable.Empty<IndicatorBase>())
            SeriesCollection.Add(indicator);

        if (input != null && !SeriesCollection.Contains(input))
            SeriesCollection.Add(input);
    }

    public void Select(ISeries<double> input)
    {
        SelectedSeries = SeriesCollection.FirstOrDefault(series => ReferenceEquals(series, input));
    }
}
