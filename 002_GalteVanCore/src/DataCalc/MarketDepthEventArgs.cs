/*
 * Pairs an optional instrument with an optional depth snapshot; without a snapshot, Time reads the
 * UTC clock afresh on each access.
 */
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataCalc;

public sealed class MarketDepthEventArgs : EventArgs
{
    public Instrument? Instrument { get; init; }

    public MarketDepthSnapshot? Snapshot { get; init; }

    public DateTime Time => Snapshot?.ReceivedAt ?? DateTime.UtcNow;
}
