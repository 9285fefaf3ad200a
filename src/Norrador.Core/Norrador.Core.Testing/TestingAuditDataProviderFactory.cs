/*
 * Builds per-entity audit services for tests: each call takes the DbContext factory and audit
 * config from the AutoMocker, wraps them in a TestingAuditDataProviderService, registers it and
 * returns it.
 */
using Microsoft.EntityFrameworkCore;
using Moq.AutoMock;
using Norrador.Core.AutoHistory.Abstractions;
using Norrador.Core.DataModels.BaseModels;

namespace Norrador.Core.Testing;

public class TestingAuditDataProviderFactory<TDbContext> : IAuditDataProviderFactory
    where TDbContext: DbContext
{
    private readonly AutoMocker _mocker;

    public TestingAuditDataProviderFactory(AutoMocker mocker)
    {
        _mocker = mocker;
    }

    public IAuditDataProviderService<TEntity> Create<TEntity, TId>()
        where TEntity : class, IEntityId<TId>, new()
    {
        var contextFactory = _mocker.Get<IDbContextFactory<TDbContext>>();
        var auditConfig = _mocker.Get<ITestingAuditConfig>();
        // Registering through Use before Get means the mocker returns this instance, and later
        // resolutions of IAuditDataProviderService<TEntity> get the instance from the latest
        // Create call.
        _mocker.Use<IAuditDataProviderService<TEntity>>(new TestingAuditDataProviderService<TDbContext, TEntity, TId>(
            contextFactory,
            auditConfig));
        return _mocker.Get<IAuditDataProviderService<TEntity>>();
    }
}
