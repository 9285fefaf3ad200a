/*
 * Gives reads and audited writes over a context factory. Query returns the entity set of a new
 * context. InsertAsync and UpdateAsync get an audit service for the entity type from the audit
 * factory, hand it the entity, the current user's id and the token, and return its task.
 */
using Microsoft.EntityFrameworkCore;
using Norrador.Core.AutoHistory.Abstractions;
using Norrador.Core.DataModels.BaseModels;
using Norrador.Core.Hosting.NorradorTime;
using Norrador.Core.IdentityModel;

namespace Norrador.Core.Database.Providers;

public class DataProvider<TDbContext, TId> : IDataProvider<TId>
    where TDbContext : DbContext
{
    private readonly IDbContextFactory<TDbContext> _contextFactory;
    private readonly IAuditDataProviderFactory _auditDataProviderFactory;
    private readonly IUserInfoService _userInfoService;

    public DataProvider(
        IDbContextFactory<TDbContext> contextFactory,
        IAuditDataProviderFactory auditDataProviderFactory,
        IUserInfoService userInfoService,
        INorradorUtcTimeService utcTimeService)
    {
        _contextFactory = contextFactory;
        _auditDataProviderFactory = auditDataProviderFactory;
        _userInfoService = userInfoService;
    }

    public IQueryable<TEntity> Query<TEntity>()
        where TEntity : class, IEntityId<TId>
    {
        // The context stays undisposed because the returned query only runs when enumerated; each
        // call gets its own context.
        return _contextFactory.CreateDbContext().Set<TEntity>();
    }

    public Task<TEntity> InsertAsync<TEntity>(TEntity entity, CancellationToken token = default)
        where TEntity : class, IEntityId<TId>, new()
    {
        return _auditDataProviderFactory.Create<TEntity, TId>().InsertAsync(entity, _userInfoService.UserId, token);
    }

    public Task<TEntity> UpdateAsync<TEntity>(TEntity entity, CancellationToken token = default)
        where TEntity : class, IEntityId<TId>, new()
    {
        return _auditDataProviderFactory.Create<TEntity, TId>().UpdateAsync(entity, _userInfoService.UserId, token);
    }
}
