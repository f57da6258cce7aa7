/*
 * Registers a Tradovate connection that reports itself read-only and does no connection work.
 * Connect only logs a notice, Disconnect does nothing and CreateInstrumentManager throws
 * NotSupportedException. Client throws the same exception until some code assigns a client.
 */
using System;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Controllers;

namespace GalteVan.Core.DataProviders.Tradovate
{
    public sealed class Tradovate : ConnectionBase
    {
        private IDataProviderClient _client;

        public Tradovate()
        {
            Options = new TradovateConnectionOptions();
            Name = "Tradovate";
            DataProvider = "Tradovate";
        }

        public override bool IsReadonly => true;

        public override IDataProviderClient Client
        {
            // A client set through the setter is returned as is. Setting null makes the getter
            // throw again.
            get => _client ?? throw new NotSupportedException("Tradovate connection support is coming soon.");
            set => _client = value;
        }

        public override void Connect()
        {
            LogController.Print("Tradovate connection support is coming soon.", true);
        }

        public override void Disconnect()
        {
        }

        public override IInstrumentManager CreateInstrumentManager()
        {
            throw new NotSupportedException("Tradovate instrument management is coming soon.");
        }
    }
}
