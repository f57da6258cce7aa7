/*
 * Reads optimizer results, listing all sorted by Name descending or fetching one by Id or Guid;
 * each call runs synchronously and is wrapped in a completed Task.
 */
using GalteVan.DB.DAL.Interfaces.OptimizerResults;
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Repositories.OptimizerResults
{
    public class OptimizerResultRepository : GenericRepository<OptimizerResult, GalteVanContext>, IOptimizerResultRepository
    {
        public OptimizerResultRepository(GalteVanContext context) : base(context)
        {
        }

        public Task<IEnumerable<OptimizerResult>> GetAll()
        {
            // ToList runs the query at once, so the returned rows stay usable after the context is
            // gone.
            return Task.FromResult(DbSet.OrderByDescending(x => x.Name).ToList().AsEnumerable());
        }

        public Task<OptimizerResult?> GetById(int id)
        {
            return Task.FromResult(DbSet.FirstOrDefault(x => x.Id == id));
        }

        public Task<OptimizerResult?> GetByGuid(string guid)
        {
            return Task.FromResult(DbSet.FirstOrDefault(x => x.Guid == guid));
        }
    }
}
