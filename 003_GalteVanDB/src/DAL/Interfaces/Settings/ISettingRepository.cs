/*
 * Repository contract for Setting with GetAll and single lookups by optionId or by code, each
 * typed to allow null.
 */
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Interfaces.Settings
{
    public interface ISettingRepository : IGenericRepository<Setting>
    {
        Task<IEnumerable<Setting>> GetAll();

        Task<Setting?> GetById(int optionId);

        Task<Setting?> GetByCode(string code);
    }
}
