using System;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.ViewModels.Instruments;

namespace GalteVan.Core.ViewModels.DataSeries;

/// <summary>
/// The data-series parameters a window or preset edits. Symbol is the instrument the user asked
/// for; Instrument is the one it was resolved to.
/// </summary>
public class DataSeriesParamsViewModel : DataSeriesParams
{
    public string Symbol { get; set; }

    /// <summary>
    /// How the period to load is given: back from now in days, weeks, months or years, or from
    /// PeriodStart to PeriodEnd (CustomRange).
    /// </summary>
    public TimeFrameBase SelectedTimeFrameBase { get; set; }

    /// <summary>
    /// The instrument picked in a selector becomes the series' instrument and symbol; null clears
    /// both.
    /// </summary>
    public void SelectSymbol(InstrumentViewModel instrument)
    {
        Instrument = instrument?.DataModel;
        Symbol = instrument?.Symbol;
    }

    /// <summary>
    /// Whole calendar days from the start date to the end date, both included: the start date at
    /// 00:00 and the last tick of the end date, marked UTC. Times of day given are dropped.
    /// </summary>
    public static (DateTime StartUtc, DateTime EndUtc) NormalizeInclusiveCalendarRange(DateTime start, DateTime end)
    {
        return (DateTime.SpecifyKind(start.Date, DateTimeKind.Utc),
                DateTime.SpecifyKind(end.Date.AddDays(1).AddTicks(-1), DateTimeKind.Utc));
    }

    /// <summary>
    /// Commits a custom range given as calendar dates (the parameter windows' OK): a start date
    /// after the end date is refused, leaving the range as it was; otherwise the range becomes
    /// NormalizeInclusiveCalendarRange of them.
    /// </summary>
    public bool TryCommitCalendarRange(DateTime start, DateTime end)
    {
        if (start.Date > end.Date)
            return false;

        (PeriodStart, PeriodEnd) = NormalizeInclusiveCalendarRange(start, end);
        return true;
    }

    /// <summary>
    /// The calendar dates the range pickers show for the current range: its start date and its
    /// (inclusive) end date; none while no range is set.
    /// </summary>
    public (DateTime? Start, DateTime? End) CalendarRange => PeriodStart == default ? (null, null) : (PeriodStart.Date, PeriodEnd.Date);

    /// <summary>
    /// The instrument is a standard exchange future (not a crypto derivative), whose dates name
    /// trading sessions.
    /// </summary>
    public bool IsStandardFuturesInstrument => Market.HistoricalMarginPolicy.IsStandardExchangeFuture(Instrument);

    /// <summary>
    /// A copy of the parameters; the instrument is shared.
    /// </summary>
    public object Clone() => MemberwiseClone();
}
