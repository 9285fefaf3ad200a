/*
 * Creates and caches one Entity Framework context over an in-memory SQLite database held by a
 * single open connection. The database lives only while that connection stays open, so the
 * connection is opened before the context is built and is kept in Connection until disposal. The
 * context is built through TDbContext's options constructor, its schema is created on first use,
 * and later calls return the same instance.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Norrador.Core.Testing;

public class TestingSqliteDbContextFactory<TDbContext>
    : IDbContextFactory<TDbContext>, IAsyncDisposable, IDisposable
    where TDbContext : DbContext
{
    private TDbContext? _context;

    [UsedImplicitly]
    protected DbConnection? Connection;

    // https://stackoverflow.com/questions/60392642/how-to-use-proxytype-with-idbcontextfactory
    private static Expression<Func<DbContextOptions<TDbContext>, TDbContext>> BuildLambda()
    {
        var proxyType = typeof(TDbContext);

        var constructor = proxyType.GetConstructor(new[] { typeof(DbContextOptions<TDbContext>) });

        var options = Expression.Parameter(type: typeof(DbContextOptions<TDbContext>), name: "options");

        // create a new expression from the known constructor accepting the parameters
        var ctorExpr = Expression.New(constructor!, options);

        // build a lambda function that accepts that parameter and returns the new object
        return Expression.Lambda<Func<DbContextOptions<TDbContext>, TDbContext>>(
            Expression.MemberInit(ctorExpr),
            options);
    }

    public TDbContext CreateDbContext()
    {
        if (_context is not null) return _context; 
        
        // ":memory:" gives a database private to this connection; closing the connection discards
        // all of its data.
        Connection = new SqliteConnection("DataSource=:memory:");

        // Opened here because EF Core leaves an already open connection open. If EF opened and
        // closed the connection itself, the in-memory database would be lost between operations.
        Connection.Open();

        var options = new DbContextOptionsBuilder<TDbContext>()
            .UseSqlite(Connection)
            .EnableDetailedErrors()
            .EnableSensitiveDataLogging() 
            .EnableServiceProviderCaching()
            .UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking)
            .Options;
        
        var func = BuildLambda().Compile();
        
        _context = func.Invoke(options);
        _context.Database.EnsureCreated();

        return _context;
    }

    /// <summary>
    /// Disposes the connection before the context. Unlike Dispose, it does not reset Connection to
    /// null.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Connection is not null)
        {
            await Connection.DisposeAsync();
        }

        if (_context is not null)
        {
            await _context.DisposeAsync();
        }
    }

    public void Dispose()
    {
        // With no connection there is nothing to release: a factory that was never used, or one
        // already disposed, since Connection is set to null below.
        if (Connection is null) return;
        
        Connection.Dispose();
        Connection = null;
        
        _context?.Dispose();
    }
}
