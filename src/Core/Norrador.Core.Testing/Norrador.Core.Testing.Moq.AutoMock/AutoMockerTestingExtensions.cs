/*
 * Extension methods that fill an AutoMocker with working test doubles instead of plain mocks:
 * loggers writing to xunit output, database context factories, data and audit providers, options,
 * configuration, file system, AutoMapper, an Elasticsearch client with a canned response, MongoDB,
 * validators and clock services. Each registers instances with Use, and most return the mocker so
 * calls chain. Order matters where one setup reads another: SetupDataProvider takes the context
 * factory and audit factory from the mocker, so SetupDbContextFactory and SetupAutoHistory should
 * run before it.
 */
using AutoMapper;
using AutoMapper.Internal;

using Elasticsearch.Net;

using FluentValidation;

using Humanizer;

using JetBrains.Annotations;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Time.Testing;

using LogLevel = Microsoft.Extensions.Logging.LogLevel;

using Moq;
using Moq.AutoMock;

using Nest;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using Norrador.Core.AutoHistory.Abstractions;
using Norrador.Core.Database.Providers;
using Norrador.Core.Hosting.NorradorTime;
using Norrador.Core.IdentityModel;
using Norrador.Core.MongoDB;
using Norrador.Core.PredicateBuilder;
using Norrador.Core.Testing.Constants;

using System.IO.Abstractions;
using System.IO.Abstractions.TestingHelpers;
using System.Text;

using Xunit.Abstractions;

namespace Norrador.Core.Testing;

public static class AutoMockerTestingExtensions
{
	[UsedImplicitly]
	public static AutoMocker SetupServiceScopeFactory(this AutoMocker mocker)
	{
		// Code that creates scopes then resolves from this same mocker through StrictMocker-backed
		// scopes.
		mocker.Use <IServiceScopeFactory>(new MockerScopeFactory(mocker));

		return mocker;
	}

	[UsedImplicitly]
	public static AutoMocker SetupLogger(this AutoMocker mocker, ITestOutputHelper outputHelper)
	{
		// One TestLogger serves as the plain ILogger and as the result of every
		// ILoggerFactory.CreateLogger call. Through the resolver, it also sits behind each
		// ILogger<T>, since the factory's generic extension wraps the factory's logger.
		var logger = new TestLogger(outputHelper);
		mocker.Use <ILogger>(logger);
		mocker.Use <ITestOutputHelper>(outputHelper);
		mocker.GetMock <ILoggerFactory>().Setup(factory => factory.CreateLogger(It.IsAny <string>())).Returns(logger);
		// Inserting at Count - 1 puts the resolver ahead of the last resolver in the chain.
		// Because it skips requests that already have a value, earlier resolvers still win.
		mocker.Resolvers.Insert(mocker.Resolvers.Count - 1, new AutoMockerLoggerResolver());

		return mocker;
	}

	[UsedImplicitly]
	public static AutoMocker SetupDbContextFactory <TDbContext>(this AutoMocker mocker, TestDbProviderType providerType = TestDbProviderType.SqliteMemory)
		where TDbContext : DbContext
	{
		// SqliteMemory is the default; any provider value other than the two listed throws.
		IDbContextFactory <TDbContext> factory = providerType switch
		             {
			             TestDbProviderType.SqliteMemory         => new TestingSqliteDbContextFactory <TDbContext>(),
			             TestDbProviderType.MicrosoftInMemory    => new TestingMicrosoftInMemoryDbContextFactory <TDbContext>(),
			             _                                       => throw new TestDbProviderTypeNotSupportedException(nameof(providerType), providerType)
		             };

		mocker.Use <IDbContextFactory <TDbContext>>(factory);

		return mocker;
	}

	[UsedImplicitly]
	public static AutoMocker SetupAutoHistory <TDbContext>(this AutoMocker mocker)
		where TDbContext : DbContext
	{
		mocker.Use <IAuditDataProviderFactory>(new TestingAuditDataProviderFactory <TDbContext>(mocker));

		return mocker;
	}

	[UsedImplicitly]
	[Obsolete("Используйте новую инфраструктуру для интеграционных тестов Norrador.Core.Xunit.IntegrationTesting")]
	public static AutoMocker SetupDataProvider <TDbContext, TIdType>(this AutoMocker mocker, Action <IDataProvider <TIdType>>? dataInitialization = null)
		where TDbContext : DbContext
	{
		// User info and the legacy time service get test defaults only when the mocker yields null
		// for them, so earlier setups are kept.
		if ( new StrictMocker(mocker).GetService(typeof(IUserInfoService)) == null )
		{
			mocker.SetupUserInfo();
		}

		if ( mocker.Get <INorradorTimeService>() == null )
		{
			mocker.SetupNorradorTime();
		}

		// The context factory and audit factory come from the mocker, so their setups should
		// already have run.
		var provider = new DataProvider <TDbContext, TIdType>(mocker.Get <IDbContextFactory <TDbContext>>(),
		                                                      mocker.Get <IAuditDataProviderFactory>(),
		                                                      mocker.Get <IUserInfoService>(),
		                                                      mocker.Get<INorradorUtcTimeService>());

		// Seeding runs on the provider before it is registered, ahead of any resolution through
		// the mocker.
		dataInitialization?.Invoke(provider);
		mocker.Use <IDataProvider <TIdType>>(provider);
		mocker.Use <IDataProviderFactory>(new TestingDataProviderFactory(mocker));

		return mocker;
	}

	[UsedImplicitly]
	public static AutoMocker SetupOptions <TOptionType>(this AutoMocker mocker, TOptionType option) where TOptionType : class, new()
	{
		// The wrapper hands out the given object itself, so later changes to it show through
		// IOptions.Value.
		mocker.Use <IOptions <TOptionType>>(new OptionsWrapper <TOptionType>(option));

		return mocker;
	}

	[UsedImplicitly]
	public static AutoMocker SetupFileSystem(this AutoMocker mocker, MockFileSystem? fileSystem = null)
	{
		// Without a MockFileSystem, the real disk-backed FileSystem is registered.
		if ( fileSystem == null )
		{
			mocker.Use <IFileSystem>(new FileSystem());
		}
		else
		{
			mocker.Use <IFileSystem>(fileSystem);
		}

		return mocker;
	}

	[UsedImplicitly]
	public static AutoMocker SetupConfiguration(this AutoMocker mocker, Dictionary <string, string?> configuration)
	{
		// Keys use the configuration ':' separator for sections. For example, an entry
		// Logging:LogLevel:Default is read as section Logging, subsection LogLevel, key Default.
		var inMemoryConfiguration = new ConfigurationBuilder().AddInMemoryCollection(configuration)
		                                                      .Build();

		mocker.Use <IConfiguration>(inMemoryConfiguration);

		return mocker;
	}

	[UsedImplicitly]
	public static AutoMocker SetupAutoMapper <TAssemblyWithMappingDefinitions>(this AutoMocker mocker)
	{
		// Disabling method mapping keeps AutoMapper from mapping source methods such as GetName()
		// to destination members. AddMaps scans the assembly holding the marker type for profiles.
		var mapperConfig = new MapperConfiguration(cfg =>
		                                           {
			                                           cfg.Internal().MethodMappingEnabled = false;
			                                           cfg.AddMaps(typeof(TAssemblyWithMappingDefinitions));
		                                           });

		// Passing CreateInstance lets AutoMapper build resolvers and converters with dependencies
		// from the mocker.
		var mapper = new global::AutoMapper.Mapper(mapperConfig, mocker.CreateInstance);
		mocker.Use <global::AutoMapper.IConfigurationProvider>(mapperConfig);
		mocker.Use <IMapper>(mapper);

		return mocker;
	}

	[UsedImplicitly]
	public static AutoMocker SetupAutoMapper(this AutoMocker mocker, params Type[] types)
	{
		var mapperConfig = new MapperConfiguration(cfg =>
		                                           {
			                                           cfg.Internal().MethodMappingEnabled = false;
			                                           // Same as the generic overload, but profiles come
			                                           // from the assemblies of all given types.
			                                           cfg.AddMaps(types);
		                                           });

		var mapper = new global::AutoMapper.Mapper(mapperConfig, mocker.CreateInstance);
		mocker.Use <global::AutoMapper.IConfigurationProvider>(mapperConfig);
		mocker.Use <IMapper>(mapper);

		return mocker;
	}

	[UsedImplicitly]
	public static AutoMocker SetupPredicateBuilderFactory(this AutoMocker mocker)
	{
		mocker.Use <INorradorPredicateBuilderFactory>(new TestingNorradorPredicateBuilderFactory(mocker.CreateInstance));

		return mocker;
	}

	[UsedImplicitly]
	public static AutoMocker SetupElk <T> (this AutoMocker mocker, List <T> indexItems)
	{
		// The index name is the type name in snake case; for example, OrderLine becomes
		// order_line.
		var indexName = typeof(T).Name.Underscore();

		// The body mimics a search response that holds every given item as a hit, with
		// hits.total.value equal to the item count.
		var searchResponse = new
		{
			took      = 1,
			timed_out = false,
			_shards = new
			{
				total      = 2,
				successful = 2,
				skipped    = 0
			},
			hits = new
			{
				total = new
				{
					value    = indexItems.Count,
					relation = "eq"
				},
				max_score = 1.0,
				hits = indexItems.Select(i => new
				                              {
					                              _index  = indexName,
					                              _type   = "_doc",
					                              _id     = "",
					                              _score  = 1.0,
					                              _source = i
				                              })
				                 .ToArray()
			}
		};

		// Camel-case naming also applies to each item's properties inside _source, so a FirstName
		// property is sent as firstName. The underscore-prefixed fields keep their names.
		var bytes          = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(searchResponse, Formatting.None, new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() }));
		// InMemoryConnection returns these same bytes for every request, whatever index, query or
		// method the code under test uses.
		var inMemoryClient = new InMemoryConnection(bytes);

		// DisableDirectStreaming keeps the request and response bytes so the callback below can
		// print them.
		var settings = new ConnectionSettings(inMemoryClient).DefaultIndex(indexName)
		                                                     .PrettyJson()
		                                                     .DisableDirectStreaming()
		                                                     .EnableDebugMode()
		                                                     .OnRequestCompleted(response =>
		                                                                         {
			                                                                         // The logger is looked up on each completed request,
			                                                                         // so a logger registered after SetupElk is still
			                                                                         // used. When the lookup yields null, nothing is
			                                                                         // logged.
			                                                                         var logger = mocker.Get <ILogger>();

			                                                                         if ( logger == null )
			                                                                         {
				                                                                         return;
			                                                                         }

			                                                                         var info = new StringBuilder();
			                                                                         info.AppendLine("Выполнение запроса в Elasticsearch успешно завершено.");
			                                                                         info.AppendLine("Детали выполнение запроса:");
			                                                                         info.Append(response.HttpMethod).Append(' ').Append(response.Uri).AppendLine();
			                                                                         info.AppendLine();

			                                                                         // A request without a body leaves RequestBodyInBytes
			                                                                         // null, so that section is skipped.
			                                                                         if ( response.RequestBodyInBytes != null )
			                                                                         {
				                                                                         info.AppendLine(Encoding.UTF8.GetString(response.RequestBodyInBytes));
				                                                                         info.AppendLine();
			                                                                         }

			                                                                         info.Append("HttpStatusCode: ").Append(response.HttpStatusCode).AppendLine();
			                                                                         info.AppendLine();

			                                                                         if ( response.ResponseBodyInBytes != null )
			                                                                         {
				                                                                         info.AppendLine(Encoding.UTF8.GetString(response.ResponseBodyInBytes));
			                                                                         }

			                                                                         info.AppendLine(new string('-', 30));

			                                                                         if ( logger.IsEnabled(LogLevel.Information) )
			                                                                         {
				                                                                         logger.LogInformation("{Message}", info.ToString());
			                                                                         }
		                                                                         });

		var client = new ElasticClient(settings);
		mocker.Use <IElasticClient>(client);

		return mocker;
	}

	[UsedImplicitly]
	[Obsolete("Используйте Norrador.Core.IntegrationTesting")]
	public static AutoMocker SetupNoSql(this AutoMocker mocker, [NotNull] MongoTestsFixture data, Action <global::MongoDB.Driver.IMongoDatabase>? fillDataAction = null)
	{
		// The database is initialized and filled before the handles are registered.
		data.InitializeNoSqlDataBase(fillDataAction);
		// Use infers the registered type from what GetMongoDatabase returns.
		mocker.Use(data.GetMongoDatabase());
		mocker.Use <INoSql>(data.GetNoSql());

		return mocker;
	}

	/// <summary>
	/// A new validator instance is created on each call and registered for
	/// IValidator&lt;TModel&gt;.
	/// </summary>
	public static AutoMocker SetupValidator <TModel, TValidator>(this AutoMocker mocker)
		where TValidator : AbstractValidator <TModel>, new()
	{
		mocker.Use <IValidator <TModel>>(new TValidator());

		return mocker;
	}

	/// <summary>
	/// Returns void, unlike most setups here, so it ends a call chain. Without an argument, a
	/// default TestingUserInfoService is used.
	/// </summary>
	public static void SetupUserInfo(this AutoMocker mocker, TestingUserInfoService? userInfoService = null)
	{
		userInfoService ??= new TestingUserInfoService();
		mocker.Use <IUserInfoService>(userInfoService);
	}

	[Obsolete("Рассмотрите возможность переписать код с использованием INorradorUtcTimeService или TimeProvider")]
	public static void SetupNorradorTime(this AutoMocker mocker)
	{
		var norradorTimeService = new TestingNorradorTimeService();
		mocker.Use <INorradorTimeService>(norradorTimeService);
	}
	
	public static void SetupNorradorUtcTimeService(this AutoMocker mocker, DateOnly date, TimeOnly? time = null)
	{
		var norradorTimeService = new TestingNorradorUtcTimeService(date, time);
		mocker.Use <INorradorUtcTimeService>(norradorTimeService);
	}
	
	public static void SetupTimeProvider(this AutoMocker mocker, DateOnly date, TimeOnly? time = null)
	{
		// A missing time means midnight. DateTimeKind.Utc makes the offset zero, so the fake clock
		// starts at that UTC instant and moves only when the test advances it.
		var offset = new DateTimeOffset(date.ToDateTime(time ?? TimeOnly.MinValue, DateTimeKind.Utc));
		mocker.Use <TimeProvider>(new FakeTimeProvider(offset));
	}
}
