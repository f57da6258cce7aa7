/*
 * Reads performance results newest first, or one by its Guid or by its LegacyOptimizerResultGuid;
 * each query runs at call time inside a completed Task.
 */
using GalteVan.DB.DAL.Interfaces.PerformanceResults;
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Repositories.PerformanceResults
{
    public class PerformanceResultRepository : GenericRepository<PerformanceResult, GalteVanContext>, IPerformanceResultRepository
    {
        public PerformanceResultRepository(GalteVanContext context) : base(context)
        {
        }

        public Task<IEnumerable<PerformanceResult>> GetAll()
        {
            // Ordering by DateCreated descending puts the latest result first; ToList loads every
            // row at once.
            return Task.FromResult(DbSet.OrderByDescending(x => x.DateCreated).ToList().AsEnumerable());
        }

        public Task<PerformanceResult?> GetByGuid(string guid)
        {
            return Task.FromResult(DbSet.FirstOrDefault(x => x.Guid == guid));
        }

        public Task<PerformanceResult?> GetByLegacyOptimizerResultGuid(string guid)
        {
            // Returns null when nothing matches.
            return Task.FromResult(DbSet.FirstOrDefault(x => x.LegacyOptimizerResultGuid == guid));
        }
    }
}
