/*
 * Repository contract for Instrument; it declares no members beyond those of IGenericRepository.
 */
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Interfaces.Instruments
{
    public interface IInstrumentRepository : IGenericRepository<Instrument>
    {
    }
}
