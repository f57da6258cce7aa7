/*
 * Reads settings in full, by Id or by Code, with each query run at call time and returned as a
 * completed Task.
 */
using GalteVan.DB.DAL.Interfaces.Settings;
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Repositories.Settings
{
    public class SettingRepository : GenericRepository<Setting, GalteVanContext>, ISettingRepository
    {
        public SettingRepository(GalteVanContext context) : base(context)
        {
        }

        public Task<IEnumerable<Setting>> GetAll()
        {
            // ToList materialises the rows here, sorted by Code descending, so later enumeration
            // does not touch the database.
            return Task.FromResult(DbSet.OrderByDescending(x => x.Code).ToList().AsEnumerable());
        }

        public Task<Setting?> GetById(int optionId)
        {
            return Task.FromResult(DbSet.FirstOrDefault(x => x.Id == optionId));
        }

        public Task<Setting?> GetByCode(string code)
        {
            return Task.FromResult(DbSet.FirstOrDefault(x => x.Code == code));
        }
    }
}
