using System;
using GalteVan.Core.ViewModels;

namespace GalteVan.Core.DataProviders.Playback;

/// <summary>
/// The replay of stored data: CurrentDate is the moment the replay stands at, which Go To Date
/// moves.
/// </summary>
public class Playback : ViewModelBase
{
    private DateTime _currentDate;

    public DateTime CurrentDate
    {
        get => _currentDate;
        set
        {
            if (_currentDate == value)
                return;

            _currentDate = value;
            OnPropertyChanged();
        }
    }
}
