using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using MongoStandIn;
using Moq.AutoMock;
using Norrador.Core.MongoDB;
using Xunit;

namespace Norrador.Core.Testing.Tests;

public class NoSqlTests
{
    /// <summary>
    /// Stored documents carry an _id that City has no property for; without this attribute the
    /// driver fails to deserialize them.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class City
    {
        public string Name { get; set; } = "";

        public int Population { get; set; }
    }

    [Fact]
    public void SetupNoSql_FillsDatabaseAndDropsItOnDispose()
    {
        using var server = new MongoStandInServer();
        // The fixture reads the server address from this variable, so it must be set before the
        // fixture is built.
        Environment.SetEnvironmentVariable(MongoTestsFixture.ConnectionStringVariable, server.ConnectionString);
        var fixture = new MongoTestsFixture();
        var mocker = new AutoMocker().SetupNoSql(fixture, database => database.GetCollection<City>(nameof(City)).InsertMany(
        [
            new City { Name = "Oslo", Population = 700 },
            new City { Name = "Bergen", Population = 290 },
        ]));
        var databaseName = mocker.Get<IMongoDatabase>().DatabaseNamespace.DatabaseName;

        var all = mocker.Get<IMongoDatabase>().GetCollection<City>(nameof(City)).Find(FilterDefinition<City>.Empty).ToList();
        var bergen = mocker.Get<INoSql>().GetCollection<City>().Find(city => city.Name == "Bergen").Single();
        fixture.Dispose();

        Assert.Equal(new[] { "Oslo", "Bergen" }, all.Select(city => city.Name));
        Assert.Equal(290, bergen.Population);
        using var client = new MongoClient(server.ConnectionString);
        // A fresh client sees no documents in the old database, which shows that Dispose dropped
        // it.
        Assert.Empty(client.GetDatabase(databaseName).GetCollection<BsonDocument>(nameof(City)).Find(FilterDefinition<BsonDocument>.Empty).ToList());
    }
}
