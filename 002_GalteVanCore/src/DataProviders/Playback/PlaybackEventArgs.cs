/*
 * Event data that pairs one symbol with the sequence of candles delivered for it.
 */
using System;
using System.Collections.Generic;
using GalteVan.Chart.Interfaces;

namespace GalteVan.Core.DataProviders.Playback
{
    public class PlaybackEventArgs : EventArgs
    {
        public string Symbol { get; set; }
        public IEnumerable<ICandle> Ticks { get; set; }
    }
}
