/*
 * Creates and caches one PostgreSQL-backed DbContext per factory instance for tests. The context
 * is built through a compiled constructor call, and the database is dropped on Dispose. The class
 * is marked obsolete with error set, so any code referencing it fails to compile.
 */
using Microsoft.EntityFrameworkCore;

namespace Norrador.Core.Testing;

[Obsolete("Используйте аналогичный класс из пакета Norrador.Core.IntegrationTesting", true)]
public abstract class BaseTestingPostgreSqlDbContextFactory <TDbContext> : IDisposable where TDbContext : DbContext
{
	private          TDbContext? _context;
	private readonly string      _connectionString;

	protected BaseTestingPostgreSqlDbContextFactory(string connectionString)
	{
		_connectionString = connectionString;
	}

	protected TDbContext CreateDbContextInner()
	{
		// Later calls return the cached context, so migration and creation run once per instance.
		if ( _context != null )
		{
			return _context;
		}

		var options = new DbContextOptionsBuilder <TDbContext>().UseNpgsql(_connectionString)
		                                                        .EnableDetailedErrors()
		                                                        .EnableSensitiveDataLogging()
		                                                        .EnableServiceProviderCaching()
		                                                        .UseQueryTrackingBehavior(QueryTrackingBehavior.TrackAll)
		                                                        .Options;

		_context = BuildLambda()
		           .Compile()
		           .Invoke(options);

		_context.Database.Migrate();
		_context.Database.EnsureCreated();

		return _context;
	}

	private static System.Linq.Expressions.Expression <Func <DbContextOptions <TDbContext>, TDbContext>> BuildLambda()
	{
		// TDbContext needs a public constructor taking DbContextOptions<TDbContext>; otherwise
		// GetConstructor returns null.
		var ctor    = typeof(TDbContext).GetConstructor([typeof(DbContextOptions <TDbContext>)]);
		var parameter = System.Linq.Expressions.Expression.Parameter(typeof(DbContextOptions <TDbContext>), "options");

		return System.Linq.Expressions.Expression.Lambda <Func <DbContextOptions <TDbContext>, TDbContext>>(
			System.Linq.Expressions.Expression.MemberInit(System.Linq.Expressions.Expression.New(ctor, parameter)),
			parameter
		);
	}

	public void Dispose()
	{
		// The database is deleted before the context is disposed, and then the field is cleared,
		// so a later CreateDbContextInner starts from a new database.
		_context?.Database.EnsureDeleted();
		_context?.Dispose();
		_context = null;
	}
}
