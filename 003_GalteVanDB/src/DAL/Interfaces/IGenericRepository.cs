using System.Linq.Expressions;

namespace GalteVan.DB.DAL.Interfaces
{
    /// <summary>
    /// Add, find, update, remove and save operations shared by every entity repository.
    /// </summary>
    public interface IGenericRepository<TEntity> where TEntity : class
    {
        IEnumerable<TEntity> FindBy(Expression<Func<TEntity, bool>> predicate);

        Task<TEntity> GetEntity(int entityId);

        Task Add(TEntity entity);

        Task Add(TEntity[] entities);

        Task Update(TEntity entity);

        Task<IEnumerable<TEntity>> GetEntities();

        void Remove(TEntity entity);

        void Remove(TEntity[] entities);

        Task CompleteAsync();
    }
}
