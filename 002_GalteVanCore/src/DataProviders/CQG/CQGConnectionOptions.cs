using GalteVan.Core.Attributes;
using GalteVan.Core.DataProviders.CQG.Models;
using GalteVan.Core.DataProviders.Common;
using System.ComponentModel.DataAnnotations;

namespace GalteVan.Core.DataProviders.CQG;

/// <summary>
/// Display attributes give each option its label, group and order; Order restarts at 0 within each
/// group.
/// </summary>
public sealed class CQGConnectionOptions : ConnectionOptionsBase
{
    [CustomConnectionOption]
    [Display(Name = "UserName", GroupName = "Credential", Order = 0)]
    public string UserName { get; set; }

    [CustomConnectionOption]
    [Display(Name = "Password", GroupName = "Credential", Order = 1)]
    public string Password { get; set; }

    [CustomConnectionOption]
    [Display(Name = "Connection type", GroupName = "Connection", Order = 0)]
    public ConnectionType ConnectionType { get; set; }

    /// <summary>
    /// The WebAPI server, such as a local stand-in; empty uses CQG's own servers (the demo server
    /// for Paper, production for Real).
    /// </summary>
    [CustomConnectionOption]
    [Display(Name = "Server", GroupName = "Connection", Order = 1)]
    public string ServerName { get; set; } = string.Empty;
}
