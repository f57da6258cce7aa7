/*
 * Declares a Binance balance entry: an asset name with free and locked decimal amounts.
 */
namespace GalteVan.Core.DataProviders.Binance.Models.Response.Interfaces
{
    public interface IBalanceResponse
    {
        string Asset { get; set; }

        decimal Free { get; set; }

        decimal Locked { get; set; }
    }
}
