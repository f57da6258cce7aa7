namespace GalteVan.Core.DataProviders.DxFeed;

using System.ComponentModel.DataAnnotations;
using Attributes;
using Common;

public sealed class DxFeedConnectionOptions : ConnectionOptionsBase
{
    /// <summary>
    /// Shown in the Credential group of the connection dialog, user name before password.
    /// </summary>
    [CustomConnectionOption]
    [Display(Name = "UserName", GroupName = "Credential", Order = 0)]
    public string UserName { get; set; }

    [CustomConnectionOption]
    [Display(Name = "Password", GroupName = "Credential", Order = 1)]
    public string Password { get; set; }

    /// <summary>
    /// One host for the token, instrument-profile and candle-data services, whose host and port
    /// are also the live feed's, such as a local stand-in (http://127.0.0.1:5050); empty uses
    /// dxFeed's own hosts.
    /// </summary>
    [CustomConnectionOption]
    [Display(Name = "Server", GroupName = "Connection", Order = 0)]
    public string ServerAddress { get; set; } = string.Empty;
}
