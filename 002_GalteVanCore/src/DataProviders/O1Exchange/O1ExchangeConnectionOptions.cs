/*
 * Options for the o1.exchange connection, created with credential saving and auto-connect off and
 * showing a fixed read-only status in the Connection group.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalteVan.Core.DataProviders.Common;

namespace GalteVan.Core.DataProviders.O1Exchange;

public sealed class O1ExchangeConnectionOptions : ConnectionOptionsBase
{
	public O1ExchangeConnectionOptions()
	{
		Name = "o1.exchange";
		DataProvider = "O1Exchange";
		SaveCredentials = false;
		AutoConnect = false;
	}

	[ReadOnly(true)]
	[Display(Name = nameof(Status), GroupName = "Connection", Order = 0)]
	public string Status => "Coming soon";
}
