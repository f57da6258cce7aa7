using System.Collections.Generic;
using System.Threading.Tasks;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;

namespace GalteVan.Core.DataProviders.Interfaces;

// individual implementation of the DxFeed, CQG, IQFeed, etc...
public interface IDataProvider
{
    /// <summary>
    /// Gets The list of all exchange instruments
    /// </summary>
    /// <returns></returns>
    Task<IEnumerable<object>> GetInstruments();

    /// <summary>
    /// Gets the list of instruments user looking for
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    Task<IEnumerable<object>> FindInstruments(IRequest request);


    /// <summary>
    /// Gets historical candle series for a specific instrument
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    Task<IEnumerable<IHistoricalCandle>> GetHistoricalData(IRequest request);
}
