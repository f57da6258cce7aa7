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
}
