using GalteVan.DB.DAL.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace GalteVan.DB.DAL.Repositories
{
    /// <summary>
    /// Abstract base that gives each entity repository the same add, find, remove and save
    /// operations over one shared DbContext.
    /// </summary>
    public abstract class GenericRepository<TEntity, TDbContext> : IGenericRepository<TEntity>
        where TEntity : class
        where TDbContext : DbContext // This is passed in as a generic param, so that all derived repositories can use the same context
    {
        // This makes the repositories abstract, so that we can create a class which is basically a wrapper around this generic one but specific to the entity
        protected readonly TDbContext Context; // This is a reference to the DbContext, which is the Database Context passed in as the generic param
        protected readonly DbSet<TEntity> DbSet; // *This is very specific to EF* As such, we ourselves may not need a Database context, but merely an EF context, in our project.

        // Context(Database) is passed in, and we expect to have a database set to work with. DbSet is the set of entities that we will be working with.
        protected GenericRepository(TDbContext context)
        {
            Context = context;
            DbSet = Context.Set<TEntity>();
        }

        /// <summary>
        /// Returns a enumerable of the entities that match the predicate (Where)
        /// </summary>
        public IEnumerable<TEntity> FindBy(Expression<Func<TEntity, bool>> predicate)
        {
            // The predicate is translated to SQL, but the query only runs when the caller
            // enumerates the result, so the context must still be alive then.
            return DbSet.Where(predicate).AsEnumerable();
        }

        /// <summary>
        /// FindAsync returns an already tracked entity without a query if there is one. It returns
        /// null when no row has this key, and needs a single int key.
        /// </summary>
        public async Task<TEntity> GetEntity(int entityId)
        {
            return await DbSet.FindAsync(entityId);
        }

        /// <summary>
        /// This only stages the insert. Nothing is written until CompleteAsync or another
        /// SaveChanges call.
        /// </summary>
        public async Task Add(TEntity entity)
        {
            await DbSet.AddAsync(entity);
        }

        public async Task Add(TEntity[] entities)
        {
            await DbSet.AddRangeAsync(entities.Cast<TEntity>());
        }

        /// <summary>
        /// Marking the whole entity Modified writes every column, and saving here also flushes any
        /// other changes pending in the shared context.
        /// </summary>
        public async Task Update(TEntity entity)
        {
            Context.Entry(entity).State = EntityState.Modified;
            await Context.SaveChangesAsync();
        }

        public async Task<IEnumerable<TEntity>> GetEntities()
        {
            // Loads the whole table into memory.
            return await DbSet.ToListAsync();
        }

        /// <summary>
        /// This only stages the delete until the context is saved.
        /// </summary>
        public void Remove(TEntity entity)
        {
            DbSet.Remove(entity);
        }

        public void Remove(TEntity[] entities)
        {
            DbSet.RemoveRange(entities.Cast<TEntity>());
        }

        public async Task CompleteAsync()
        {
            try
            {
                await Context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                throw;
            }
            catch (DbUpdateException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
