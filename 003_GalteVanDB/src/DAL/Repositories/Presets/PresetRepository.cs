/*
 * Reads presets in full, sorted by Name descending, or one by Id or Guid, running each query
 * synchronously and returning it as a completed Task.
 */
using GalteVan.DB.DAL.Interfaces.Presets;
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Repositories.Presets
{
    public class PresetRepository : GenericRepository<Preset, GalteVanContext>, IPresetRepository
    {
        public PresetRepository(GalteVanContext context) : base(context)
        {
        }

        public Task<IEnumerable<Preset>> GetAll()
        {
            return Task.FromResult(DbSet.OrderByDescending(x => x.Name).ToList().AsEnumerable());
        }

        public Task<Preset?> GetById(int id)
        {
            // Returns null when no preset has this Id; the caller must handle that case.
            return Task.FromResult(DbSet.FirstOrDefault(x => x.Id == id));
        }

        public Task<Preset?> GetByGuid(string guid)
        {
            return Task.FromResult(DbSet.FirstOrDefault(x => x.Guid == guid));
        }
    }
}
