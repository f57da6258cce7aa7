/*
 * Time frame units with Description text; CustomRange, the last member, stands apart from Days
 * through Years.
 */
using System.ComponentModel;

namespace GalteVan.Core.Enums;

public enum TimeFrameBase
{
    [Description("Days")]
    Days,
    [Description("Weeks")]
    Weeks,
    [Description("Months")]
    Months,
    [Description("Years")]
    Years,
    [Description("Custom Range")]
    CustomRange,

}
