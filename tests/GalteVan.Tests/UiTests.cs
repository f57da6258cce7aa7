/*
 * These tests drive a type converter, the series-selection view model and the calendar-range
 * commit of a cloned parameters view model, all without any window. The two nested classes exist
 * only to give the converter an attributed property and a context through which to reach it.
 */
using System.ComponentModel;
using GalteVan.Core.Attributes;
using GalteVan.Core.CustomProperties.Converters;
using GalteVan.Core.CustomProperties.ViewModels;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.ViewModels.DataSeries;

namespace GalteVan.Tests
{
    /// <summary>
    /// The non-WPF logic behind the windows: the price-type choices, the input-series list and the
    /// calendar range a chart loads.
    /// </summary>
    public class UiTests
    {
        [Fact]
        public void PriceTypeChoices_LeaveOutTheExcludedTypes()
        {
            // The converter is reached only through this property descriptor, so its choices come
            // from the ExcludePriceType attribute on PriceTypeHolder.Price.
            var property = TypeDescriptor.GetProperties(typeof(PriceTypeHolder))[nameof(PriceTypeHolder.Price)];
            var values = new ExcludePriceTypeConverter().GetStandardValues(new PropertyContext(property)).Cast<PriceType>();

            // Sequence equality checks order too, so the remaining types must keep their declared
            // order with Unset and Open removed.
            Assert.Equal(new[] { PriceType.High, PriceType.Low, PriceType.Close }, values);
        }

        [Fact]
        public void InputSeries_PriceInputTakesItsSlot_OtherInputIsAdded_AndIsSelected()
        {
            var context = new DataCalcContext(new DataSeriesParams());
            // A series built on the context with CandleProperty.Close replaces the fourth built-in
            // entry rather than being appended.
            var close = new Series<double>(context, CandleProperty.Close, -1) { Name = "Close" };
            var viewModel = new SelectSeriesViewModel(context);

            viewModel.Init(close);
            viewModel.Select(close);
            // The list always holds the five candle inputs, compared here by their ToString names.
            Assert.Equal(new[] { "Open", "High", "Low", "Close", "Volume" }, viewModel.SeriesCollection.Select(series => series.ToString()));
            Assert.Same(close, viewModel.SeriesCollection[3]);
            Assert.Same(close, viewModel.SelectedSeries);

            // With no context or candle property, this series has no built-in slot, so Init
            // appends it at the end.
            var other = new Series<double> { Name = "Spread" };
            viewModel.Init(other);
            viewModel.Select(other);
            Assert.Same(other, viewModel.SeriesCollection.Last());
            Assert.Same(other, viewModel.SelectedSeries);
        }

        [Fact]
        public void CalendarRange_CommitsFromTheStartDayToTheEndOfTheEndDay_InUtc_AndFillsThePickers()
        {
            // Chart > Data series edits a copy of the last chart's parameters; OK commits the dates.
            var parameters = (DataSeriesParamsViewModel)new DataSeriesParamsViewModel { SelectedTimeFrameBase = TimeFrameBase.CustomRange }.Clone();
            // A fresh custom-range clone has no committed dates, so both pickers start empty.
            Assert.Equal((null, null), parameters.CalendarRange);

            Assert.True(parameters.TryCommitCalendarRange(new DateTime(2025, 3, 10, 14, 30, 0), new DateTime(2025, 3, 12, 9, 0, 0)));
            Assert.Equal(new DateTime(2025, 3, 10, 0, 0, 0, DateTimeKind.Utc), parameters.PeriodStart);
            // The end day is widened to its last tick. For example, 12 March 09:00 becomes 13
            // March 00:00 minus one tick, and the start time 14:30 drops to midnight.
            Assert.Equal(new DateTime(2025, 3, 13, 0, 0, 0, DateTimeKind.Utc).AddTicks(-1), parameters.PeriodEnd);
            // DateTime equality compares ticks and ignores Kind, so the UTC kind needs its own
            // check.
            Assert.Equal(DateTimeKind.Utc, parameters.PeriodEnd.Kind);
            // The pickers of the next opening show the committed days.
            Assert.Equal((new DateTime(2025, 3, 10), new DateTime(2025, 3, 12)), parameters.CalendarRange);

            // A start after the end is refused and the range stays.
            Assert.False(parameters.TryCommitCalendarRange(new DateTime(2025, 3, 14), new DateTime(2025, 3, 13)));
            // This comparison ignores Kind, so it only shows that the refused commit left the
            // start day in place.
            Assert.Equal(new DateTime(2025, 3, 10), parameters.PeriodStart);
        }

        private sealed class PriceTypeHolder
        {
            /// <summary>
            /// These are the two types the first test expects to be missing.
            /// </summary>
            [ExcludePriceType(PriceType.Unset, PriceType.Open)]
            public PriceType Price { get; set; }
        }

        /// <summary>
        /// Only PropertyDescriptor carries data; the other members return null, do nothing, or
        /// allow the change.
        /// </summary>
        private sealed class PropertyContext : ITypeDescriptorContext
        {
            public PropertyContext(PropertyDescriptor property) => PropertyDescriptor = property;

            public IContainer Container => null;

            public object Instance => null;

            public PropertyDescriptor PropertyDescriptor { get; }

            public object GetService(Type serviceType) => null;

            public void OnComponentChanged() { }

            public bool OnComponentChanging() => true;
        }
    }
}
