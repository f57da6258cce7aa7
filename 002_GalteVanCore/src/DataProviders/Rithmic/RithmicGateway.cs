/*
 * Lists the Rithmic gateway regions as an enum with a custom type converter attached. Each member
 * carries a Display name and an explicit number, and the numbers do not follow declaration order.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace GalteVan.Core.DataProviders.Rithmic;

/// <summary>
/// Specifies the Rithmic gateway region identifier used to target a specific server infrastructure.
/// </summary>
[TypeConverter(typeof(RithmicGatewayTypeConverter))]
public enum RithmicGateway
{
    /// <summary>
    /// Aurora is listed first but is 10, so default(RithmicGateway), or any unset field, is
    /// Orangeburg (0).
    /// </summary>
    [Display(Name = "Aurora")]
    Aurora = 10,

    [Display(Name = "Aurora Area")]
    AuroraArea = 11,

    [Display(Name = "Cape Town")]
    CapeTown = 12,

    [Display(Name = "Orangeburg")]
    Orangeburg = 0,

    [Display(Name = "Chicago Area")]
    Chicago = 1,

    [Display(Name = "Chicago Area Summary")]
    ChicagoAreaSummary = 13,

    [Display(Name = "Frankfurt")]
    Frankfurt = 2,

    [Display(Name = "Europe")]
    Europe = 14,

    [Display(Name = "Sydney")]
    Sydney = 3,

    [Display(Name = "Sao Paolo")]
    SaoPaulo = 4,

    [Display(Name = "Tokyo")]
    Tokyo = 5,

    [Display(Name = "Singapore")]
    Singapore = 6,

    [Display(Name = "Mumbai")]
    Mumbai = 7,

    [Display(Name = "Hong Kong")]
    HongKong = 8,

    [Display(Name = "Colo 75")]
    Colo75 = 9,

    [Display(Name = "Colo 75 Summary")]
    Colo75Summary = 15,

    [Display(Name = "MDP3 Summary")]
    Mdp3Summary = 16,

    [Display(Name = "NYC Area")]
    NycArea = 17,

    [Display(Name = "Satellite Link")]
    SatelliteLink = 18,

    [Display(Name = "Seoul")]
    Seoul = 19,

    [Display(Name = "US East")]
    UsEast = 20,

    /// <summary>
    /// 21 is the highest value, so a new gateway takes 22; renumbering a member changes which
    /// member an integer maps to.
    /// </summary>
    [Display(Name = "US West")]
    UsWest = 21
}
