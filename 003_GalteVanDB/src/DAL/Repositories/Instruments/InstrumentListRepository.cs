/*
 * Reads instrument lists on top of the generic repository, loading each list's link rows and their
 * instruments in one query.
 */
using GalteVan.DB.DAL.Interfaces.Instruments;
using GalteVan.Model.Model;
using Microsoft.EntityFrameworkCore;

namespace GalteVan.DB.DAL.Repositories.Instruments
{
    public class InstrumentListRepository : GenericRepository<InstrumentList, GalteVanContext>, IInstrumentListRepository
    {
        public InstrumentListRepository(GalteVanContext context) : base(context)
        {
        }

        public Task<IEnumerable<InstrumentList>> GetAll()
        {
            // The query is not run here: AsEnumerable defers it until the caller enumerates,
            // sorted by Name descending, so the context must still be alive then.
            var instrumentLists = DbSet
                .Include(x => x.InstrumentInstrumentLists)
                .ThenInclude(x => x.Instrument)
                .OrderByDescending(x => x.Name)
                .AsEnumerable();

            return Task.FromResult(instrumentLists);
        }
    }
}
