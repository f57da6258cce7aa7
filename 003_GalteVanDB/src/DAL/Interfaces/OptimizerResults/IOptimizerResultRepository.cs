/*
 * Repository contract for OptimizerResult with GetAll and single lookups by int id or by guid
 * string; both lookups are typed to allow a null result.
 */
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Interfaces.OptimizerResults
{
    public interface IOptimizerResultRepository : IGenericRepository<OptimizerResult>
    {
        Task<IEnumerable<OptimizerResult>> GetAll();

        Task<OptimizerResult?> GetById(int id);

        Task<OptimizerResult?> GetByGuid(string guid);
    }
}
