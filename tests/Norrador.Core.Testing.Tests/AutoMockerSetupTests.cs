/*
 * Checks the AutoMocker setup extensions one at a time. Each test builds a mocker with a setup,
 * resolves or creates an object from it, and asserts that the setup's service behaves as
 * configured. The nested types give the setups something to inject, validate, map or log.
 */
using System.IO.Abstractions;
using System.IO.Abstractions.TestingHelpers;
using AutoMapper;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Moq;
using Moq.AutoMock;
using Nest;
using Norrador.Core.Hosting.NorradorTime;
using Norrador.Core.IdentityModel;
using Norrador.Core.PredicateBuilder;
using Norrador.Core.Testing.Constants;
using Xunit;
using Xunit.Abstractions;

namespace Norrador.Core.Testing.Tests;

public class AutoMockerSetupTests
{
    public interface IGreeting
    {
        string Greet(string name);
    }

    public class Settings
    {
        public string Name { get; set; } = "";
    }

    public class SettingsValidator : AbstractValidator<Settings>
    {
        public SettingsValidator()
        {
            RuleFor(settings => settings.Name).NotEmpty();
        }
    }

    /// <summary>
    /// CreateInstance fills each constructor argument from the mocker, so this record shows which
    /// setup served which service.
    /// </summary>
    public record Consumer(
        IOptions<Settings> Options,
        IConfiguration Configuration,
        IFileSystem FileSystem,
        IValidator<Settings> Validator,
        IUserInfoService UserInfo);

    /// <summary>
    /// Takes both a typed and a plain logger to show that SetupLogger serves both.
    /// </summary>
    public record Worker(ILogger<Worker> Logger, ILogger PlainLogger);

    public record Person(string Name);

    public class PersonView
    {
        public string Greeting { get; set; } = "";
    }

    /// <summary>
    /// Needs IGreeting in its constructor; the mapping test passes only if AutoMapper builds it
    /// from the mocker and so gets the mocked greeting.
    /// </summary>
    public class GreetingResolver(IGreeting greeting) : IValueResolver<Person, PersonView, string>
    {
        public string Resolve(Person source, PersonView destination, string destMember, ResolutionContext context)
        {
            return greeting.Greet(source.Name);
        }
    }

    public class PersonProfile : AutoMapper.Profile
    {
        public PersonProfile()
        {
            CreateMap<Person, PersonView>().ForMember(view => view.Greeting, options => options.MapFrom<GreetingResolver>());
        }
    }

    /// <summary>
    /// Keeps every written line so that assertions can read the logger output by index.
    /// </summary>
    private class RecordingOutput : ITestOutputHelper
    {
        public List<string> Lines { get; } = new();

        public void WriteLine(string message)
        {
            Lines.Add(message);
        }

        public void WriteLine(string format, params object[] args)
        {
            Lines.Add(string.Format(format, args));
        }
    }

    [Fact]
    public void SetupServiceScopeFactory_ResolvesRegisteredAndSetUpServicesOnly()
    {
        var mocker = new AutoMocker().SetupServiceScopeFactory();
        var settings = new Settings();
        mocker.Use(settings);
        mocker.GetMock<IGreeting>().Setup(greeting => greeting.Greet("Ann")).Returns("Hi Ann");

        var provider = mocker.Get<IServiceScopeFactory>().CreateScope().ServiceProvider;

        // An instance given with Use and a mock set up with GetMock both resolve through the
        // scope.
        Assert.Same(settings, provider.GetService(typeof(Settings)));
        Assert.Equal("Hi Ann", ((IGreeting)provider.GetService(typeof(IGreeting))!).Greet("Ann"));
        // A service never given to the mocker yields null here rather than an automatic mock.
        Assert.Null(provider.GetService(typeof(IUserInfoService)));
    }

    [Fact]
    public void SetupLogger_WritesLoggedEntriesToTestOutput()
    {
        var output = new RecordingOutput();
        var worker = new AutoMocker().SetupLogger(output).CreateInstance<Worker>();

        worker.Logger.LogError(new InvalidOperationException("broken"), "Failed {Item}", 42);
        worker.PlainLogger.LogWarning("Plain");

        // Each entry is written as the level, a colon and the formatted message, so {Item} becomes
        // 42; the exception follows on its own line.
        Assert.Equal("Error: Failed 42", output.Lines[0]);
        Assert.Contains("InvalidOperationException: broken", output.Lines[1]);
        Assert.Equal("Warning: Plain", output.Lines[2]);
    }

    [Theory]
    [InlineData(TestDbProviderType.SqliteMemory)]
    [InlineData(TestDbProviderType.MicrosoftInMemory)]
    public void SetupDbContextFactory_GivesWorkingCachedContext(TestDbProviderType providerType)
    {
        var factory = new AutoMocker().SetupDbContextFactory<TestDbContext>(providerType).Get<IDbContextFactory<TestDbContext>>();
        var context = factory.CreateDbContext();

        context.Products.Add(new Product { Id = Guid.NewGuid(), Name = providerType.ToString() });
        context.SaveChanges();

        // Every call on one factory returns the same context, so data saved through it stays
        // visible.
        Assert.Same(context, factory.CreateDbContext());
        Assert.Contains(context.Products, product => product.Name == providerType.ToString());
        // A new mocker gets an empty database, so tests do not see each other's rows.
        Assert.Empty(new AutoMocker().SetupDbContextFactory<TestDbContext>(providerType).Get<IDbContextFactory<TestDbContext>>().CreateDbContext().Products);
        // 99 names no TestDbProviderType member, so the setup throws.
        Assert.Throws<TestDbProviderTypeNotSupportedException>(() => new AutoMocker().SetupDbContextFactory<TestDbContext>((TestDbProviderType)99));
    }

    [Fact]
    public void SetupHelpers_GiveTheirServicesToCreatedInstance()
    {
        var fileSystem = new MockFileSystem(new Dictionary<string, MockFileData> { ["/data.txt"] = new("content") });
        var userInfo = new TestingUserInfoService();
        var mocker = new AutoMocker()
            .SetupOptions(new Settings { Name = "from options" })
            .SetupConfiguration(new Dictionary<string, string?> { ["Section:Key"] = "value" })
            .SetupFileSystem(fileSystem);
        mocker.SetupValidator<Settings, SettingsValidator>();
        mocker.SetupUserInfo(userInfo);

        var consumer = mocker.CreateInstance<Consumer>();

        Assert.Equal("from options", consumer.Options.Value.Name);
        Assert.Equal("value", consumer.Configuration["Section:Key"]);
        Assert.Equal("content", consumer.FileSystem.File.ReadAllText("/data.txt"));
        Assert.False(consumer.Validator.Validate(new Settings()).IsValid);
        Assert.Same(userInfo, consumer.UserInfo);
        // Without an argument, SetupFileSystem registers the real System.IO.Abstractions
        // FileSystem, not a mock.
        Assert.IsType<FileSystem>(new AutoMocker().SetupFileSystem().Get<IFileSystem>());
    }

    [Fact]
    public void SetupAutoMapper_MapsWithProfileAndResolverFromMocker()
    {
        var mocker = new AutoMocker();
        mocker.GetMock<IGreeting>().Setup(greeting => greeting.Greet(It.IsAny<string>())).Returns<string>(name => $"Hello, {name}");

        // One overload finds profiles through a marker type, here this test class, and the other
        // takes profile types directly; both must reach PersonProfile and its resolver.
        var byMarker = mocker.SetupAutoMapper<AutoMockerSetupTests>().Get<IMapper>().Map<PersonView>(new Person("Ann"));
        var byTypes = mocker.SetupAutoMapper(typeof(PersonProfile)).Get<IMapper>().Map<PersonView>(new Person("Bob"));

        Assert.Equal("Hello, Ann", byMarker.Greeting);
        Assert.Equal("Hello, Bob", byTypes.Greeting);
    }

    [Fact]
    public void SetupPredicateBuilderFactory_BuildsPredicates()
    {
        var builder = new AutoMocker().SetupPredicateBuilderFactory().Get<INorradorPredicateBuilderFactory>().Create<Settings>();

        // Trace: "a" fails Length > 1 and is not "b"; "ab" passes both And conditions; "b" passes
        // the Or; "c" passes nothing. The filter is therefore (starts with a and longer than 1) or
        // equals b.
        builder.And(settings => settings.Name.StartsWith('a')).And(settings => settings.Name.Length > 1).Or(settings => settings.Name == "b");
        var names = new[] { "a", "ab", "b", "c" }.Select(name => new Settings { Name = name }).AsQueryable().Where(builder.Predicate);

        Assert.IsType<NorradorPredicateBuilder<Settings>>(builder);
        Assert.Equal(new[] { "ab", "b" }, names.Select(settings => settings.Name));
    }

    [Fact]
    public void SetupElk_SearchReturnsGivenItems()
    {
        var client = new AutoMocker().SetupElk(new List<Settings> { new() { Name = "first" }, new() { Name = "second" } }).Get<IElasticClient>();

        var response = client.Search<Settings>(search => search.MatchAll());

        Assert.Equal(new[] { "first", "second" }, response.Documents.Select(settings => settings.Name));
        // The search ignores the query and returns the given list; each hit's index is the item
        // type's name in lower case, "settings".
        Assert.All(response.Hits, hit => Assert.Equal("settings", hit.Index));
    }

    [Fact]
    public void TimeSetups_GiveConfiguredDateAndTime()
    {
        // The setups run while TZ is Asia/Tokyo, and the old value is restored before any
        // assertion.
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        // ClearCachedData makes TimeZoneInfo.Local reread TZ after each change.
        TimeZoneInfo.ClearCachedData();
        var mocker = new AutoMocker();
        mocker.SetupNorradorTime();
        mocker.SetupNorradorUtcTimeService(new DateOnly(2024, 5, 6), new TimeOnly(7, 8));
        mocker.SetupTimeProvider(new DateOnly(2025, 1, 2), new TimeOnly(3, 4));
        Environment.SetEnvironmentVariable("TZ", zone);
        TimeZoneInfo.ClearCachedData();

        // SetupNorradorTime with no arguments gives a fixed Now of 2022-01-19 at midnight.
        Assert.Equal(new DateTime(2022, 1, 19), mocker.Get<INorradorTimeService>().Now);
        // The UTC service combines the given date and time into a DateTime of kind Utc.
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 0, DateTimeKind.Utc), mocker.Get<INorradorUtcTimeService>().CurrentDateTime);
        // The time provider reports the given date and time both as local time and as UTC with a
        // zero offset.
        Assert.Equal(new DateTime(2025, 1, 2, 3, 4, 0), mocker.Get<TimeProvider>().GetLocalNow().DateTime);
        Assert.Equal(new DateTimeOffset(2025, 1, 2, 3, 4, 0, TimeSpan.Zero), mocker.Get<TimeProvider>().GetUtcNow());
    }
}
