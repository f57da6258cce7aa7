/*
 * Exposes InstrumentInstrumentList rows through the generic repository's find, add, update, remove
 * and save calls on GalteVanContext, adding no queries.
 */
using GalteVan.DB.DAL.Interfaces.Instruments;
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Repositories.Instruments
{
    public class InstrumentInstrumentListRepository : GenericRepository<InstrumentInstrumentList, GalteVanContext>, IInstrumentInstrumentListRepository
    {
        public InstrumentInstrumentListRepository(GalteVanContext context) : base(context)
        {
        }
    }
}
