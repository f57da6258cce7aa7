/*
 * Repository contract for InstrumentInstrumentList; it declares no members beyond those of
 * IGenericRepository.
 */
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Interfaces.Instruments
{
    public interface IInstrumentInstrumentListRepository : IGenericRepository<InstrumentInstrumentList>
    {
    }
}
