/*
 * Repository contract for InstrumentMap that adds GetAll, a GetPage query taking page and
 * pageItems, and a lookup by instrument id.
 */
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Interfaces.Instruments
{
    public interface IInstrumentMapRepository : IGenericRepository<InstrumentMap>
    {
        Task<IEnumerable<InstrumentMap>> GetAll();

        Task<IEnumerable<InstrumentMap>> GetPage(int page, int pageItems);

        /// <summary>
        /// The result is a collection, so one instrument id can match several InstrumentMap rows.
        /// </summary>
        Task<IEnumerable<InstrumentMap>> GetInstrumentMapByInstrument(int id);
    }
}
