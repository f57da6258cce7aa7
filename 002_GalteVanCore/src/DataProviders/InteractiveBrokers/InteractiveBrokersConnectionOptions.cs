/*
 * Holds the settings for one Interactive Brokers connection: a user name and password, the
 * connection type, and the host and two ports to connect to. Each property carries the
 * CustomConnectionOption marker and a Display attribute. The attribute's GroupName puts the
 * property in the Credential or Connection group, and its Order sorts it within that group.
 */
using System.ComponentModel.DataAnnotations;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataProviders.Common;

namespace GalteVan.Core.DataProviders.InteractiveBrokers
{
    public sealed class InteractiveBrokersConnectionOptions : ConnectionOptionsBase
    {
        [CustomConnectionOption]
        [Display(Name = "UserName", GroupName = "Credential", Order = 0)]
        public string UserName { get; set; }

        [CustomConnectionOption]
        [Display(Name = "Password", GroupName = "Credential", Order = 1)]
        public string Password { get; set; }

        /// <summary>
        /// ConnectionType has no initializer, so it holds the enum's zero value until it is set.
        /// </summary>
        [CustomConnectionOption]
        [Display(Name = "Connection type", GroupName = "Connection", Order = 0)]
        public ConnectionType ConnectionType { get; set; }

        /// <summary>
        /// Where TWS (or IB Gateway) listens. Paper connects to PaperPort, Real to RealPort; the
        /// defaults are TWS's own socket ports.
        /// </summary>
        [CustomConnectionOption]
        [Display(Name = "Host", GroupName = "Connection", Order = 1)]
        public string Host { get; set; } = "127.0.0.1";

        [CustomConnectionOption]
        [Display(Name = "Paper port", GroupName = "Connection", Order = 2)]
        public int PaperPort { get; set; } = 7497;

        [CustomConnectionOption]
        [Display(Name = "Real port", GroupName = "Connection", Order = 3)]
        public int RealPort { get; set; } = 7496;
    }
}
