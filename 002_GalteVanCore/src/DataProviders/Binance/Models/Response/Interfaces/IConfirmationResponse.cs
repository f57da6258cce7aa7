/*
 * Declares a Binance response that reports a success flag, extending the shared IResponse.
 */
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.Binance.Models.Response.Interfaces
{
    public interface IConfirmationResponse : IResponse
    {
        bool Success { get; set; }
    }
}
