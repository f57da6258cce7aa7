/*
 * Repository contract for InstrumentList that adds a parameterless GetAll to the generic
 * repository members.
 */
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Interfaces.Instruments
{
    public interface IInstrumentListRepository : IGenericRepository<InstrumentList>
    {
        Task<IEnumerable<InstrumentList>> GetAll();
    }
}
