/*
 * Declares a factory that makes an audit data service for an entity with a TId key.
 */
using Norrador.Core.DataModels.BaseModels;

namespace Norrador.Core.AutoHistory.Abstractions;

public interface IAuditDataProviderFactory
{
    IAuditDataProviderService<TEntity> Create<TEntity, TId>()
        where TEntity : class, IEntityId<TId>, new();
}
