/*
 * Enumerates Rithmic systems, grouped into generic systems and named specific ones, with a custom
 * type converter attached. Each member has an explicit number and a Display name.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace GalteVan.Core.DataProviders.Rithmic;

/// <summary>
/// Represents a Rithmic trading server, including paper trading, testing, funded-account, and live feed servers.
/// </summary>
[TypeConverter(typeof(RithmicSystemTypeConverter))]
public enum RithmicSystem
{
    // Generic Systems
    [Display(Name = "Rithmic Paper Trading")]
    RithmicPaperTrading = 0,

    [Display(Name = "Rithmic Test")]
    RithmicTest = 1,

    [Display(Name = "Rithmic 01")]
    Rithmic01 = 2,

    /// <summary>
    /// Listed with the generic systems but numbered 22, inside the specific range; generic values
    /// are otherwise 0 to 4.
    /// </summary>
    [Display(Name = "Rithmic 04 Colo")]
    Rithmic04Colo = 22,

    [Display(Name = "Rithmic 02")]
    Rithmic02 = 3,

    [Display(Name = "Rithmic Paper Trading (Legacy)")]
    RithmicPaper = 4,


    // Specific Systems
    [Display(Name = "10XFutures")]
    TenXFutures = 10,

    [Display(Name = "4PropTrader")]
    FourPropTrader = 11,

    [Display(Name = "Apex")]
    Apex = 12,

    [Display(Name = "Bulenox")]
    Bulenox = 13,

    [Display(Name = "DayTraders.com")]
    DayTradersCom = 14,

    [Display(Name = "Earn2Trade")]
    Earn2Trade = 15,

    [Display(Name = "FundedFuturesNetwork")]
    FundedFuturesNetwork = 16,

    [Display(Name = "HalcyonTrader")]
    HalcyonTrader = 17,

    [Display(Name = "LegendsTrading")]
    LegendsTrading = 18,

    [Display(Name = "LucidTrading")]
    LucidTrading = 19,

    [Display(Name = "MES Capital")]
    MESCapital = 20,

    [Display(Name = "PropShopTrader")]
    PropShopTrader = 21,

    /// <summary>
    /// Numbering jumps from 21 to 23 because 22 is already taken by Rithmic04Colo above.
    /// </summary>
    [Display(Name = "TheTradingPit")]
    TheTradingPit = 23,

    [Display(Name = "ThriveTrading")]
    ThriveTrading = 24,

    [Display(Name = "TopstepTrader")]
    TopstepTrader = 25,

    [Display(Name = "TradeFundrr")]
    TradeFundrr = 26,

    [Display(Name = "Tradeify")]
    Tradeify = 27,

    [Display(Name = "tradesea")]
    Tradesea = 28,

    [Display(Name = "tradesea-d")]
    TradeseaDelayed = 29,

    [Display(Name = "tradesea-test")]
    TradeseaTest = 30,

    /// <summary>
    /// 31 is the highest value, so a new member takes 32; 5 through 9 are also unused. The default
    /// value 0 is RithmicPaperTrading.
    /// </summary>
    [Display(Name = "YPF-t")]
    YPFT = 31
}
