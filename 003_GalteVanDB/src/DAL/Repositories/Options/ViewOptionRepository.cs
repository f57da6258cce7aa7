/*
 * Reads view options in full, by Id or by Code; queries run at call time and come back wrapped in
 * a completed Task.
 */
using GalteVan.DB.DAL.Interfaces.Options;
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Repositories.Options
{
    public class ViewOptionRepository : GenericRepository<ViewOption, GalteVanContext>, IViewOptionRepository
    {
        public ViewOptionRepository(GalteVanContext context) : base(context)
        {
        }

        public Task<IEnumerable<ViewOption>> GetAll()
        {
            // Sorted by Code descending, so codes B, A, C come back as C, B, A.
            return Task.FromResult(DbSet.OrderByDescending(x => x.Code).ToList().AsEnumerable());
        }

        public Task<ViewOption?> GetById(int optionId)
        {
            return Task.FromResult(DbSet.FirstOrDefault(x => x.Id == optionId));
        }

        public Task<ViewOption?> GetByCode(string code)
        {
            return Task.FromResult(DbSet.FirstOrDefault(x => x.Code == code));
        }
    }
}
