/*
 * Gives HistoricalMetaData the generic repository's find, add, update, remove and save operations
 * over GalteVanContext without extra queries.
 */
using GalteVan.DB.DAL.Interfaces.MetaDatas;
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Repositories.MetaDatas
{
    public class HistoricalMetaDataRepository : GenericRepository<HistoricalMetaData, GalteVanContext>, IHistoricalMetaDataRepository
    {
        public HistoricalMetaDataRepository(GalteVanContext context) : base(context)
        {
        }
    }
}
