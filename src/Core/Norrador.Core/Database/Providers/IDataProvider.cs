/*
 * Declares reads and writes for entities keyed by TId: a queryable set per entity type, plus
 * insert and update that return the entity.
 */
using Norrador.Core.DataModels.BaseModels;

namespace Norrador.Core.Database.Providers;

public interface IDataProvider<TId>
{
    IQueryable<TEntity> Query<TEntity>()
        where TEntity : class, IEntityId<TId>;

    Task<TEntity> InsertAsync<TEntity>(TEntity entity, CancellationToken token = default)
        where TEntity : class, IEntityId<TId>, new();

    Task<TEntity> UpdateAsync<TEntity>(TEntity entity, CancellationToken token = default)
        where TEntity : class, IEntityId<TId>, new();
}
