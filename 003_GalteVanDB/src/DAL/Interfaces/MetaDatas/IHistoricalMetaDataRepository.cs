/*
 * Repository contract for HistoricalMetaData; it declares no members beyond those of
 * IGenericRepository.
 */
using GalteVan.Model.Model;

namespace GalteVan.DB.DAL.Interfaces.MetaDatas
{
    public interface IHistoricalMetaDataRepository : IGenericRepository<HistoricalMetaData>
    {
    }
}
