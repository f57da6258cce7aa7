/*
 * Declares a KuCoin instrument identified only by its symbol.
 */
namespace GalteVan.Core.DataProviders.Kucoin
{
    public interface IKucoinInstrument
    {
        string Symbol { get; set; }
    }
}
