/*
 * Read-only connection entry for o1.exchange that connects to nothing: Connect only logs a notice,
 * Disconnect does nothing, and instrument management throws.
 */
using System;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.O1Exchange;

public sealed class O1Exchange : ConnectionBase
{
	public O1Exchange()
	{
		Options = new O1ExchangeConnectionOptions();
		Name = "O1Exchange";
		DataProvider = "O1Exchange";
	}

	public override bool IsReadonly => true;

	IDataProviderClient _client;
	public override IDataProviderClient Client
	{
		// Reading Client throws NotSupportedException until a client has been assigned through the
		// setter.
		get => _client ?? throw new NotSupportedException("o1.exchange connection support is coming soon.");
		set => _client = value;
	}

	public override void Connect()
	{
		LogController.Print("o1.exchange connection support is coming soon.", true);
	}

	public override void Disconnect()
	{
	}

	public override IInstrumentManager CreateInstrumentManager()
	{
		throw new NotSupportedException("o1.exchange instrument management is coming soon.");
	}
}
