/*
 * Exposes the base class's PostgreSQL context creation as an IDbContextFactory. The connection
 * string goes to the base constructor, and each CreateDbContext call returns whatever
 * CreateDbContextInner produces.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace Norrador.Core.Testing;

[Obsolete("Нужно уходить от использования IDesignTimeDbContextFactory<TDbContext> в коде.")]
public class TestingPostgreSqlDesignTimeDbContextFactory<TDbContext>
    : BaseTestingPostgreSqlDbContextFactory<TDbContext>, IDbContextFactory<TDbContext>
    where TDbContext : DbContext
{
    public TestingPostgreSqlDesignTimeDbContextFactory(string connectionString) : base(connectionString)
    {
    }

    /// <inheritdoc />
    public TDbContext CreateDbContext()
    {
        return CreateDbContextInner();
    }
}
