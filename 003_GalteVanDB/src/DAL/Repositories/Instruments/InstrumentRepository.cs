/*
 * Gives instruments a repository type of their own; every operation is inherited from the generic
 * repository, which this constructor hands the context.
 */
using GalteVan.DB.DAL.Interfaces.Instruments;
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Repositories.Instruments
{
    /// <summary>
    /// Instruments, handled through the generic operations.
    /// </summary>
    public class InstrumentRepository : GenericRepository<Instrument, GalteVanContext>, IInstrumentRepository
    {
        public InstrumentRepository(GalteVanContext context) : base(context)
        {
        }
    }
}
