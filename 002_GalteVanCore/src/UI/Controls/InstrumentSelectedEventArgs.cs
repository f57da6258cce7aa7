/*
 * Carries the chosen instrument view model to event handlers, set once through the constructor.
 */
using System;
using GalteVan.Core.ViewModels.Instruments;

namespace GalteVan.Core.UI.Controls;

public sealed class InstrumentSelectedEventArgs : EventArgs
{
    public InstrumentSelectedEventArgs(InstrumentViewModel instrument)
    {
        Instrument = instrument;
    }

    public InstrumentViewModel Instrument { get; }
}
