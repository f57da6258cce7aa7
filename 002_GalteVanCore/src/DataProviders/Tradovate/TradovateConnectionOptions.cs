/*
 * Sets the default options for the Tradovate connection: credential saving and auto-connect are
 * off, and a read-only Status entry always reads "Coming soon".
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalteVan.Core.DataProviders.Common;

namespace GalteVan.Core.DataProviders.Tradovate
{
    public sealed class TradovateConnectionOptions : ConnectionOptionsBase
    {
        public TradovateConnectionOptions()
        {
            Name = "Tradovate";
            DataProvider = "Tradovate";
            SaveCredentials = false;
            AutoConnect = false;
        }

        /// <summary>
        /// Shown first in the Connection group of a property editor and cannot be edited there.
        /// </summary>
        [ReadOnly(true)]
        [Display(Name = "Status", GroupName = "Connection", Order = 0)]
        public string Status => "Coming soon";
    }
}
