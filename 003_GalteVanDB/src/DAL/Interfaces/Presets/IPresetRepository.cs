/*
 * Repository contract for Preset with GetAll and single lookups by int id or guid string, each
 * typed to allow null.
 */
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Interfaces.Presets
{
    public interface IPresetRepository : IGenericRepository<Preset>
    {
        Task<IEnumerable<Preset>> GetAll();

        Task<Preset?> GetById(int id);

        Task<Preset?> GetByGuid(string guid);
    }
}
