/*
 * Creates one Entity Framework context per factory, backed by a uniquely named in-memory database.
 * The context is built through TDbContext's constructor that takes DbContextOptions<TDbContext>.
 * The first CreateDbContext call builds and caches it, later calls return the same instance, and
 * Dispose disposes it.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Norrador.Core.Testing;

public class TestingMicrosoftInMemoryDbContextFactory<TDbContext> 
    : IDbContextFactory<TDbContext>, IDisposable
    where TDbContext : DbContext
{
    private TDbContext? _context;
    
    public void Dispose()
    {
        _context?.Dispose();
    }

    /// <summary>
    /// Compiles to the equivalent of options =&gt; new TDbContext(options). If the type has no such
    /// constructor, the lookup yields null and Expression.New throws.
    /// </summary>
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
        if (_context is not null)
        {
            return _context;
        }
        
        // A fresh Guid name gives each factory its own database, so separate factories never share
        // data. NoTracking becomes the default for queries on this context.
        var options = new DbContextOptionsBuilder<TDbContext>()
            .UseInMemoryDatabase(Guid.NewGuid().ToString())
            .EnableDetailedErrors()
            .EnableSensitiveDataLogging() 
            .EnableServiceProviderCaching()
            .UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking)
            .Options;

        var func = BuildLambda().Compile();
        
        _context = func.Invoke(options);
        // Creates the database from the model, including any seed data, before the first caller
        // uses it.
        _context.Database.EnsureCreated();
        
        return _context;
    }
}
