/*
 * Writes entities through one Entity Framework context and records Create, Update and Delete audit
 * events for them through Audit.NET scopes. Each scope's data provider is built from the optional
 * config or the defaults. Each audited method opens an AuditScope with the InsertOnEnd policy,
 * changes and saves the tracked entity, and the event is stored when the scope is disposed at
 * method exit. Entities are looked up by an Id read through reflection. The context created in the
 * constructor is shared by every call until Dispose.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Norrador.Core.AutoHistory;
using Norrador.Core.AutoHistory.Abstractions;
using Norrador.Core.AutoHistory.Abstractions.Extensions;
using Norrador.Core.AutoHistory.Extensions;
using Norrador.Core.DataModels.BaseModels;

namespace Norrador.Core.Testing;

public class TestingAuditDataProviderService<TDbContext, TEntity, TId>
    : IAuditDataProviderService<TEntity>, IDisposable
    where TDbContext : DbContext
    where TEntity : class, IEntityId<TId>, new()
{
    private readonly DbContext _context;
    private readonly IDbContextFactory<TDbContext> _contextFactory;
    private readonly ITestingAuditConfig? _auditConfig;
    /// <summary>
    /// Supplies each setting that is missing from _auditConfig, one field at a time. The user-id
    /// column value is a new Guid for each service instance.
    /// </summary>
    private readonly ITestingAuditConfig _defaultAuditConfig = new TestingAuditConfig
    {
        IdColumnName = "Id",
        DataColumnName = "Data",
        UpdateUserIdColumnName = Guid.NewGuid(),
        TableName = "HistoryData",
    };
    public TestingAuditDataProviderService(IDbContextFactory<TDbContext> contextFactory, ITestingAuditConfig? auditConfig)
    {
        _contextFactory = contextFactory;
        // Created once and reused by every method; with a caching factory this may be the same
        // instance other consumers of that factory receive.
        _context = contextFactory.CreateDbContext();
        _auditConfig = auditConfig;
    }

    /// <summary>
    /// Builds a new provider on every call. Each setting takes the configured value when present,
    /// otherwise the default, so a config with only TableName set still gets the default column
    /// names.
    /// </summary>
    public Audit.Core.AuditDataProvider GetDataProvider() => new SqliteAuditDataProvider<TDbContext>(config =>
        {
            config.IdColumnName = _auditConfig?.IdColumnName ?? _defaultAuditConfig.IdColumnName;
            config.DataColumnName = _auditConfig?.DataColumnName ?? _defaultAuditConfig.DataColumnName;
            config.UpdateUserIdColumnName = _auditConfig?.UpdateUserIdColumnName ?? _defaultAuditConfig.UpdateUserIdColumnName;
            config.TableName = _auditConfig?.TableName ?? _defaultAuditConfig.TableName;
        }, _contextFactory);

    public async Task<TEntity> InsertAsync(TEntity entity, Guid userId, CancellationToken token)
    {
        var saved = await _context.Set<TEntity>().AddAsync(entity, token).ConfigureAwait(false);

        // Blank instance used as the audit target. The scope reads it at creation (empty) and
        // again at the end, after the values are copied in below, so the event shows the entity
        // appearing from nothing.
        var newEntity = new TEntity();

        // Runs after AddAsync but before saving, so the user id set on the tracked entity is part
        // of the insert.
        if (typeof(TEntity).GetInterface(nameof(IUpdateAuditSecure)) is not null && entity is IUpdateAuditSecure updateAudit)
        {
            updateAudit.UpdateUserId = userId;
        }

        await using var scope = await Audit.Core.AuditScope.CreateAsync(config =>
            {
                config.EventType("Create")
                    .Target(() => newEntity)
                    .ExtraFields(saved.Entity)
                    .DataProvider(GetDataProvider())
                    .CreationPolicy(Audit.Core.EventCreationPolicy.InsertOnEnd);
            }, cancellationToken: token);

        newEntity.UpdateFrom(entity);
        // Saves while the scope is still open; the audit event itself is written when the await
        // using scope is disposed as the method returns.
        await _context.SaveChangesAsync(token).ConfigureAwait(false);
        
        return saved.Entity;
    }

    /// <summary>
    /// Upsert that records no audit event here. If a row with the entity's Id exists, the call goes
    /// to the plain UpdateAsync; otherwise the entity is added and saved.
    /// </summary>
    public async Task<TEntity> InsertAsync<TExtra>(
        TEntity entity,
        Guid userId,
        CancellationToken token,
        string? externalIdNameField = null) where TExtra : IAuditExternalBase
    {
        var existingEntity = await FindBaseEntityAsync(entity, token);
        
        if (existingEntity is not null)
            return await UpdateAsync(entity, userId, token);
        
        var saved = await _context.Set<TEntity>().AddAsync(entity, token);
        await _context.SaveChangesAsync(token).ConfigureAwait(false);
        
        return saved.Entity;
    }

    public Task<TEntity> InsertOrUpdateAsync<TExtra>(
        TEntity entity,
        Guid userId,
        CancellationToken token,
        string? externalIdNameField = null) where TExtra : IAuditExternalBase
        => InsertAsync<TExtra>(entity, userId, token, externalIdNameField);

    /// <summary>
    /// Returns the stored row with the incoming values copied onto it, or null when no row has that
    /// Id. Because the lookup tracks, the caller's SaveChangesAsync persists the copied values.
    /// </summary>
    private async Task<TEntity?> FindAndUpdateAsync(TEntity entity, CancellationToken token)
    {
        var currentEntity = await FindBaseEntityAsync(entity, token);
        
        currentEntity?.UpdateFrom(entity);

        return currentEntity;
    }
    
    /// <summary>
    /// Reads Id through the interface rather than TEntity's own members, so explicit
    /// implementations are found. For IEntityId&lt;int&gt;, the interface named IEntityId`1 is
    /// matched, its argument int rebuilds IEntityId&lt;int&gt;, and that interface's Id property is
    /// read.
    /// </summary>
    private static TId GetEntityId(TEntity entity)
    {
        var idInterface = typeof(TEntity).GetInterfaces()
            .FirstOrDefault(x => x.Name.StartsWith(nameof(IEntityId<TId>)) && x.IsGenericType);

        var idType = idInterface?.GenericTypeArguments.FirstOrDefault();

        var idIface = typeof(IEntityId<>).MakeGenericType(idType);
        
        return (TId)idIface.GetProperty(nameof(IEntityId<TId>.Id))?.GetValue(entity)!;
    }

    private Task<TEntity?> FindBaseEntityAsync(TEntity entity, CancellationToken token)
    {
        var id = GetEntityId(entity);
        
        // A null Id skips the query and yields null. Otherwise AsTracking overrides a no-tracking
        // default, such as the one the test context factories set, so later changes to the result
        // are saved.
        return id is not null
            ? _context.Set<TEntity>().AsTracking().FirstOrDefaultAsync(x => x.Id!.Equals(id), token)
            : Task.FromResult<TEntity?>(default);
    }

    public async Task<TEntity> UpdateAsync(TEntity entity, Guid userId, CancellationToken token)
    {
        // When no stored row matches, Update attaches the incoming entity and marks it Modified,
        // so the save writes it as it is.
        var result = await FindAndUpdateAsync(entity, token)
            ?? _context.Update(entity).Entity;

        await _context.SaveChangesAsync(token).ConfigureAwait(false);

        return result;
    }

    public async Task<TEntity> UpdateAsync<TExtra>(
        TEntity newEntity,
        TEntity currentEntity,
        Guid userId,
        string? externalIdNameField = null,
        CancellationToken token = default) where TExtra : IAuditExternalBase
    {
        var id = GetEntityId(newEntity);
        
        // Builds a mapper for this entity's Id, user and external-id field, and maps newEntity
        // into the TExtra record stored as the event's extra fields.
        var mapper = newEntity.SetupMapper<TEntity ,TId, TExtra>(
                id: id,
                userId: userId,
                externalIdFieldName: externalIdNameField,
                expression: default)
            .CreateMapper();

        var extra = mapper.Map<TExtra>(newEntity);

        await using var scope = await Audit.Core.AuditScope.CreateAsync(config =>
            {
                config.EventType("Update")
                    .Target(() => currentEntity)
                    .ExtraFields(extra)
                    .DataProvider(GetDataProvider())
                    .CreationPolicy(Audit.Core.EventCreationPolicy.InsertOnEnd);
            }, cancellationToken: token)
            .ConfigureAwait(false);

        // The Target lambda captures this parameter variable, so reassigning it makes the scope's
        // end snapshot the tracked row after UpdateFrom. When no row is found, the passed object
        // is kept.
        currentEntity = await FindBaseEntityAsync(currentEntity, token) ?? currentEntity;
        currentEntity.UpdateFrom(newEntity);
        await _context.SaveChangesAsync(token).ConfigureAwait(false);
        
        return currentEntity;
    }

    public async Task DeleteAsync<TExtra>(
        TEntity newEntity,
        TEntity currentEntity,
        Guid userId,
        string? externalIdNameField = null,
        CancellationToken token = default) where TExtra : IAuditExternalBase
    {
        var id = GetEntityId(newEntity);

        var mapper = newEntity.SetupMapper<TEntity, TId, TExtra>(
                id: id,
                userId: userId,
                externalIdFieldName: externalIdNameField,
                expression: default)
            .CreateMapper();

        var extra = mapper.Map<TExtra>(newEntity);

        await using var scope = await Audit.Core.AuditScope.CreateAsync(config =>
            {
                config.EventType("Delete")
                    .Target(() => currentEntity)
                    .ExtraFields(extra)
                    .DataProvider(GetDataProvider())
                    .CreationPolicy(Audit.Core.EventCreationPolicy.InsertOnEnd);
            }, cancellationToken: token);
        
        currentEntity = await FindBaseEntityAsync(currentEntity, token) ?? currentEntity;
        // Entities that implement IEntityState are soft-deleted by setting IsDeleted and saving
        // the change. Any other entity is removed from the set, which deletes the row.
        if (currentEntity is IEntityState state)
        {
            state.EntityState = EntityState.IsDeleted;
        }
        else
        {
            _context.Set<TEntity>().Remove(currentEntity);
        }
        
        await _context.SaveChangesAsync(token).ConfigureAwait(false);
    }
    
    /// <summary>
    /// Disposes the context created in the constructor; any later call on this service uses a
    /// disposed context and throws.
    /// </summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
        _context?.Dispose();
    }
}
