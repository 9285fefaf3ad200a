/*
 * Declares audited writes of one entity type: insert, insert-or-update, update and delete. Each
 * takes the acting user's id, and the TExtra overloads add an IAuditExternalBase extra-fields type
 * and an optional external id property name. Update and delete overloads with TExtra take both the
 * new and the current entity. Inserts and updates return the entity, and delete returns nothing.
 */
namespace Norrador.Core.AutoHistory.Abstractions;

public interface IAuditDataProviderService<TEntity>
    where TEntity : class
{
    Task<TEntity> InsertAsync(TEntity entity, Guid userId, CancellationToken token);

    Task<TEntity> InsertAsync<TExtra>(
        TEntity entity,
        Guid userId,
        CancellationToken token,
        string? externalIdNameField = null) where TExtra : IAuditExternalBase;

    Task<TEntity> InsertOrUpdateAsync<TExtra>(
        TEntity entity,
        Guid userId,
        CancellationToken token,
        string? externalIdNameField = null) where TExtra : IAuditExternalBase;

    Task<TEntity> UpdateAsync(TEntity entity, Guid userId, CancellationToken token);

    Task<TEntity> UpdateAsync<TExtra>(
        TEntity newEntity,
        TEntity currentEntity,
        Guid userId,
        string? externalIdNameField = null,
        CancellationToken token = default) where TExtra : IAuditExternalBase;

    Task DeleteAsync<TExtra>(
        TEntity newEntity,
        TEntity currentEntity,
        Guid userId,
        string? externalIdNameField = null,
        CancellationToken token = default) where TExtra : IAuditExternalBase;
}
