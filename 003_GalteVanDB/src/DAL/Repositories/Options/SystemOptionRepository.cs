/*
 * Reads system options in full, by Id or by Code, running each query synchronously inside an
 * already completed Task.
 */
using GalteVan.DB.DAL.Interfaces.Options;
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Repositories.Options
{
    public class SystemOptionRepository : GenericRepository<SystemOption, GalteVanContext>, ISystemOptionRepository
    {
        public SystemOptionRepository(GalteVanContext context) : base(context)
        {
        }

        public Task<IEnumerable<SystemOption>> GetAll()
        {
            return Task.FromResult(DbSet.OrderByDescending(x => x.Code).ToList().AsEnumerable());
        }

        public Task<SystemOption?> GetById(int optionId)
        {
            return Task.FromResult(DbSet.FirstOrDefault(x => x.Id == optionId));
        }

        public Task<SystemOption?> GetByCode(string code)
        {
            // Gives null when no option has this code; with duplicate codes and no ordering, which
            // match returns is not defined.
            return Task.FromResult(DbSet.FirstOrDefault(x => x.Code == code));
        }
    }
}
