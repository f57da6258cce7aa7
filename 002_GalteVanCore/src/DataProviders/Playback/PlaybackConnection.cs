using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.Playback;

/// <summary>
/// Replays the stored historical data as a live feed. Playback.CurrentDate is the moment the
/// replay stands at: AdvanceTo plays what the store holds after it, up to a later time, to the
/// live subscribers and moves it there; setting it moves the replay to that moment without
/// playing what lies between. GoToDate (Go To Date) does the one for a later moment and the other
/// for an earlier one. Its history (GetHistoricalData) is what the store holds up to CurrentDate.
/// </summary>
public sealed class PlaybackConnection : ConnectionBase, IDataProvider
{
    private readonly PlaybackClient _client;

    public PlaybackConnection()
    {
        Options = new PlaybackConnectionOptions { Name = "Playback", DataProvider = "Historical Data" };
        Name = Options.Name;
        DataProvider = Options.DataProvider;
        _client = new PlaybackClient(this);
        Client = _client;
    }

    public Playback Playback { get; } = new Playback();

    /// <summary>
    /// Raised for each symbol with the ticks played to its subscribers.
    /// </summary>
    public event EventHandler<PlaybackEventArgs> TicksPlayed;

    public override bool IsReadonly => true;

    public override IDataProviderClient Client { get; set; }

    public override void Connect()
    {
        IsConnected = true;
    }

    public override void Disconnect()
    {
        IsConnected = false;
    }

    public override IInstrumentManager CreateInstrumentManager()
    {
        return null;
    }

    public Task<IEnumerable<object>> GetInstruments() => Task.FromResult(Enumerable.Empty<object>());

    public Task<IEnumerable<object>> FindInstruments(IRequest request) => Task.FromResult(Enumerable.Empty<object>());

    public async Task<IEnumerable<IHistoricalCandle>> GetHistoricalData(IRequest request)
    {
        var response = await _client.GetHistoricalData(request) as HistoricalDataResponse;
        return response?.Candles ?? Enumerable.Empty<IHistoricalCandle>();
    }

    /// <summary>
    /// Moves the replay to time: a later time is played up to (the charts on the connection
    /// advance to it), an earlier one is set without playing.
    /// </summary>
    public void GoToDate(DateTime time)
    {
        if (time > Playback.CurrentDate)
            AdvanceTo(time);
        else
            Playback.CurrentDate = time;
    }

    /// <summary>
    /// Plays the stored ticks (bars where the store has no ticks of a symbol) from after
    /// Playback.CurrentDate up to time, then sets CurrentDate to time; nothing when time is not
    /// later. What a subscription was played already (before going back), or its series held
    /// when it was subscribed, is not played again.
    /// </summary>
    public void AdvanceTo(DateTime time)
    {
        var from = Playback.CurrentDate;
        if (time <= from)
            return;

        foreach (var (symbol, ticks) in _client.Play(from, time))
            TicksPlayed?.Invoke(this, new PlaybackEventArgs { Symbol = symbol, Ticks = ticks });

        Playback.CurrentDate = time;
    }
}
