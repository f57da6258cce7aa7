/*
 * Repository contract for ViewOption with GetAll and single lookups by optionId or by code, each
 * typed to allow null.
 */
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Interfaces.Options
{
    public interface IViewOptionRepository : IGenericRepository<ViewOption>
    {
        Task<IEnumerable<ViewOption>> GetAll();

        Task<ViewOption?> GetById(int optionId);

        Task<ViewOption?> GetByCode(string code);
    }
}
