using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace GalteVan.Core.DataProviders.Common;

/// <summary>
/// Settings of one configured connection. The base settings are shown in the Main group; each
/// provider adds its own properties marked CustomConnectionOption.
/// </summary>
public class ConnectionOptionsBase
{
    [Display(Name = nameof(Name), GroupName = "Main", Order = 1)]
    public virtual string Name { get; set; }

    [Display(Name = "Data provider", GroupName = "Main", Order = 2)]
    [ReadOnly(true)]
    public virtual string DataProvider { get; set; }

    [Browsable(false)]
    public int DataProviderId { get; set; }

    /// <summary>
    /// When set, the connection is opened at start-up.
    /// </summary>
    [Display(Name = "Auto connect", GroupName = "Main", Order = 3)]
    public bool AutoConnect { get; set; }

    [Display(Name = "Save credentials", GroupName = "Main", Order = 4)]
    public bool SaveCredentials { get; set; }
}
