/*
 * Registers a Jupiter connection that can be configured but not used. Connect only logs a notice
 * and Disconnect does nothing. The Client getter and CreateInstrumentManager both throw
 * NotSupportedException. Its options turn off credential saving and auto-connect and show a
 * read-only status text.
 */
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;

using System;

namespace GalteVan.Core.DataProviders.Jupiter;

public sealed class Jupiter : ConnectionBase
{
    private IDataProviderClient _client;

    public Jupiter()
    {
        Options = new JupiterConnectionOptions();
        Name = "Jupiter";
        DataProvider = "Jupiter";
    }

    public override bool IsReadonly => true;

    public override IDataProviderClient Client
    {
        // Throws until a client is assigned through the setter, so callers reading Client must be
        // ready for NotSupportedException.
        get => _client ?? throw new NotSupportedException("Jupiter Exchange connection support is coming soon.");
        set => _client = value;
    }

    public override void Connect()
    {
        LogController.Print("Jupiter Exchange connection support is coming soon.", true);
    }

    public override void Disconnect()
    {
    }

    public override IInstrumentManager CreateInstrumentManager()
    {
        throw new NotSupportedException("Jupiter Exchange instrument management is coming soon.");
    }
}

public sealed class JupiterConnectionOptions : ConnectionOptionsBase
{
    public JupiterConnectionOptions()
    {
        Name = "Jupiter";
        DataProvider = "Jupiter";
        SaveCredentials = false;
        AutoConnect = false;
    }

    /// <summary>
    /// Shown first in the Connection group and marked read-only for property editors; it has no
    /// setter and always returns the same text.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Display(Name = "Status", GroupName = "Connection", Order = 0)]
    [System.ComponentModel.ReadOnly(true)]
    public string Status => "Coming soon";
}
