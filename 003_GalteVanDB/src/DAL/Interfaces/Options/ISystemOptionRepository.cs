/*
 * Repository contract for SystemOption with GetAll and single lookups by optionId or by code
 * string, each typed to allow null.
 */
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Interfaces.Options
{
    public interface ISystemOptionRepository : IGenericRepository<SystemOption>
    {
        Task<IEnumerable<SystemOption>> GetAll();

        Task<SystemOption?> GetById(int optionId);

        Task<SystemOption?> GetByCode(string code);
    }
}
