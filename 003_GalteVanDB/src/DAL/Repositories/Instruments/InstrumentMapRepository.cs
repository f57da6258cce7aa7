/*
 * Queries instrument maps, each with a first and a second instrument, by listing, paging and
 * lookup by either instrument; the paged and per-instrument queries load both instruments, and
 * every result is deferred until enumerated.
 */
using GalteVan.DB.DAL.Interfaces.Instruments;
using GalteVan.Model.Model;
using Microsoft.EntityFrameworkCore;

namespace GalteVan.DB.DAL.Repositories.Instruments
{
    public class InstrumentMapRepository : GenericRepository<InstrumentMap, GalteVanContext>, IInstrumentMapRepository
    {
        public InstrumentMapRepository(GalteVanContext context) : base(context)
        {
        }

        public Task<IEnumerable<InstrumentMap>> GetAll()
        {
            return Task.FromResult(DbSet.OrderBy(x => x.Id).AsEnumerable());
        }

        public Task<IEnumerable<InstrumentMap>> GetPage(int page, int pageItems)
        {
            // Page is zero-based: page 2 with pageItems 10 skips 20 rows and takes rows 21 to 30
            // in Id order.
            return Task.FromResult(
                DbSet
                .Include(x => x.FirstInstrument)
                .Include(x => x.SecondInstrument)
                .OrderBy(x => x.Id).Skip(page * pageItems).Take(pageItems)
                .AsEnumerable()
            );
        }

        public Task<IEnumerable<InstrumentMap>> GetInstrumentMapByInstrument(int id)
        {
            // Matches maps where the id appears in either slot; nothing is run until the result is
            // enumerated.
            return Task.FromResult(
                DbSet
                .Include(x => x.FirstInstrument)
                .Include(x => x.SecondInstrument)
                .Where(x => x.FirstInstrumentId == id ||
                            x.SecondInstrumentId == id).AsEnumerable()
            );
        }
    }
}
