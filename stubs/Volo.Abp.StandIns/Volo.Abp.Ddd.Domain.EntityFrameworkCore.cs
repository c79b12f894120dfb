// Stand-in for ABP's Volo.Abp.Ddd.Domain and Volo.Abp.EntityFrameworkCore packages (not served here):
// entities, the repository calls this project makes, and an EF Core repository over a DbContext taken
// from the service provider. Writes are saved at once. Plain code, not ABP itself.

using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EntityFrameworkCore;

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity
    {
    }

    public interface IEntity<out TKey> : IEntity
    {
        TKey Id { get; }
    }

    /// <summary>What a repository's GetAsync throws when no entity matches.</summary>
    public class EntityNotFoundException(Type entityType) : AbpException($"There is no such an entity: {entityType.Name}");
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity> where TEntity : class, IEntity
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();
        Task<IQueryable<TEntity>> WithDetailsAsync();
        Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default);
        Task<TEntity> InsertAsync(TEntity entity, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default);
        Task DeleteAsync(TEntity entity, CancellationToken cancellationToken = default);
    }
}

namespace Volo.Abp.EntityFrameworkCore
{
    public interface IEfCoreDbContext
    {
        DbSet<TEntity> Set<TEntity>() where TEntity : class;
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }

    public interface IDbContextProvider<TDbContext>
    {
        Task<TDbContext> GetDbContextAsync();
    }

    /// <summary>The request scope's DbContext, as the host registered it.</summary>
    public class DbContextProvider<TDbContext>(IServiceProvider serviceProvider) : IDbContextProvider<TDbContext> where TDbContext : notnull
    {
        /// <summary>
        /// The DbContext comes straight from the container here, while ABP's provider takes it from
        /// the current unit of work.
        /// </summary>
        public Task<TDbContext> GetDbContextAsync() => Task.FromResult(serviceProvider.GetRequiredService<TDbContext>());
    }

    public static class AbpEfCoreQueryableExtensions
    {
        public static IQueryable<T> AsNoTrackingIf<T>(this IQueryable<T> queryable, bool condition) where T : class =>
            condition ? queryable.AsNoTracking() : queryable;
    }
}

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    public abstract class EfCoreRepository<TDbContext, TEntity, TKey>(IDbContextProvider<TDbContext> dbContextProvider) : IRepository<TEntity>
        where TDbContext : IEfCoreDbContext
        where TEntity : class, IEntity<TKey>
    {
        protected Task<TDbContext> GetDbContextAsync() => dbContextProvider.GetDbContextAsync();

        protected async Task<DbSet<TEntity>> GetDbSetAsync() => (await GetDbContextAsync()).Set<TEntity>();

        /// <summary>
        /// Returns the passed token as is; ABP's repository falls back to the current request's
        /// cancellation token when it is given none.
        /// </summary>
        protected CancellationToken GetCancellationToken(CancellationToken preferredValue = default) => preferredValue;

        public virtual async Task<IQueryable<TEntity>> GetQueryableAsync() => await GetDbSetAsync();

        /// <summary>
        /// No includes are applied here; ABP's version applies the entity's configured default
        /// details, if there are any.
        /// </summary>
        public virtual Task<IQueryable<TEntity>> WithDetailsAsync() => GetQueryableAsync();

        public virtual async Task<TEntity?> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default) =>
            await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync()).Where(predicate).SingleOrDefaultAsync(cancellationToken);

        public virtual async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default) =>
            await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync()).Where(predicate).SingleOrDefaultAsync(cancellationToken)
            ?? throw new EntityNotFoundException(typeof(TEntity));

        public virtual async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default) =>
            await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync()).Where(predicate).ToListAsync(cancellationToken);

        public virtual async Task<TEntity> InsertAsync(TEntity entity, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            dbContext.Set<TEntity>().Add(entity);
            // Saves at once; ABP's repository saves only when autoSave is set, and otherwise when
            // the unit of work completes.
            await dbContext.SaveChangesAsync(cancellationToken);
            return entity;
        }

        public virtual async Task<TEntity> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            if (dbContext.Set<TEntity>().Entry(entity).State == EntityState.Detached)
            {
                dbContext.Set<TEntity>().Update(entity);
            }

            await dbContext.SaveChangesAsync(cancellationToken);
            return entity;
        }

        public virtual async Task DeleteAsync(TEntity entity, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            dbContext.Set<TEntity>().Remove(entity);
            await dbContext.SaveChangesAsync(cancellationToken);
        }
    }
}
