using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace GalteVan.Core.DataProviders.Rithmic;

/// <summary>
/// Specifies how Rithmic symbology is represented in the GalteVan UI.
/// </summary>
[TypeConverter(typeof(RithmicSymbologyDisplayStyleTypeConverter))]
public enum RithmicSymbologyDisplayStyle
{
    /// <summary>
    /// Numeric is the implicit zero value, so an unset style shows Numeric.
    /// </summary>
    [Display(Name = "Numeric")]
    Numeric,

    [Display(Name = "Month abbreviation")]
    MonthAbbreviation,

    [Display(Name = "Exchange")]
    Exchange,
}
