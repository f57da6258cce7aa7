/*
 * Declares flags enabling the Add, Add All and Find actions, and an event that passes along a list
 * of added instruments.
 */
using System.Collections.Generic;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataProviders.Interfaces;

/// <summary>
/// Handlers receive the whole list of instruments added in one call.
/// </summary>
public delegate void InstrumentsAdded(List<Instrument> instruments);

public interface IInstrumentManager
{
    bool IsAddEnable { get; set; } // Add

    bool IsAddAllEnable { get; set; } // Add All

    bool IsFindEnable { get; set; } // Find

    event InstrumentsAdded InstrumentsAddedEvent;
}
