/*
 * Gives each fixture its own MongoDB database, named tests_ plus a GUID in 32 hex digits, on the
 * server in NORRADOR_TEST_MONGODB or else localhost. Tests can seed it and get it raw or wrapped
 * in NoSql, and dispose drops it.
 */
using MongoDB.Driver;
using Norrador.Core.MongoDB;

namespace Norrador.Core.Testing;

public class MongoTestsFixture : IDisposable
{
    public const string ConnectionStringVariable = "NORRADOR_TEST_MONGODB";

    private readonly MongoClient _client;
    private readonly IMongoDatabase _database;

    public MongoTestsFixture()
    {
        _client = new MongoClient(Environment.GetEnvironmentVariable(ConnectionStringVariable) ?? "mongodb://localhost:27017");
        _database = _client.GetDatabase($"tests_{Guid.NewGuid():N}");
    }

    public void InitializeNoSqlDataBase(Action<IMongoDatabase>? fillDataAction)
    {
        fillDataAction?.Invoke(_database);
    }

    public IMongoDatabase GetMongoDatabase()
    {
        return _database;
    }

    public INoSql GetNoSql()
    {
        return new NoSql(_database);
    }

    public void Dispose()
    {
        // The drop goes through the client, so it must come before the client is disposed.
        _client.DropDatabase(_database.DatabaseNamespace.DatabaseName);
        _client.Dispose();
    }
}
