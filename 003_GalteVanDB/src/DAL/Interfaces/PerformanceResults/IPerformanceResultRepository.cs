/*
 * Repository contract for PerformanceResult with GetAll and two lookups that allow null: one by
 * its own guid and one by a legacy optimizer result guid, both passed as strings.
 */
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Interfaces.PerformanceResults
{
    public interface IPerformanceResultRepository : IGenericRepository<PerformanceResult>
    {
        Task<IEnumerable<PerformanceResult>> GetAll();

        Task<PerformanceResult?> GetByGuid(string guid);

        Task<PerformanceResult?> GetByLegacyOptimizerResultGuid(string guid);
    }
}
